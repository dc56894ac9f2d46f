namespace Google.Hpe.Service.Util;

using System.Net;

/// <summary>
/// IDnsWrapper is an abstraction over dns related operations <see cref="Dns"/>.
/// </summary>
public interface IDnsWrapper
{
    /// <summary>
    /// Gets the DNS host name of the local computer.
    /// </summary>
    /// <returns>The DNS host name.</returns>
    string GetHostName();

    /// <summary>
    /// Resolves a host name or IP address to an <see cref="IPHostEntry"/> instance.
    /// </summary>
    /// <param name="hostNameOrAddress">The DNS name or IP address of the host.</param>
    /// <exception cref="System.Net.Sockets.SocketException">An error is encountered when resolving
    /// <see paramref="hostNameOrAddress"/>.</exception>
    IPHostEntry GetHostEntry(string hostNameOrAddress);
}

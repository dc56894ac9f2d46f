using System;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Hpe.Service.Security.DroidGuard;

/// <summary>
/// Handles hosting the WnD server and accepting incoming connections/packets.
/// </summary>
public interface IDroidGuardCommController : IDisposable
{
    /// <summary>
    /// Starts listening for incoming client connections.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token used to cancel the WnD pipe.</param>
    public void StartListening(CancellationToken cancellationToken);

    /// <summary>
    /// Fired when a new client has connected to the pipe and is ready to communicate.
    /// </summary>
    public event EventHandler<DroidGuardConnectionArgs> ClientConnected;

    /// <summary>
    /// Interface to support streaming data in and out of pipeconnection, making it easier to mock.
    /// </summary>
    public interface IDroidGuardConnection : IDisposable
    {
        /// <summary>
        /// Gets an id for unique identification of connection.
        /// </summary>
        int Id { get; }

        /// <summary>
        /// Sends protobuf bytes to the client.
        /// </summary>
        /// <returns>If the write is successful.</returns>
        Task<bool> SendAsync(byte[] buffer, int offset, int count);

        /// <summary>
        /// Waits for any incoming protobuf packet. Returns 0 if no bytes were read.
        /// </summary>
        Task<int> ReceiveAsync(byte[] buffer, int offset, int count);

        /// <summary>
        /// Closes the connection.
        /// </summary>
        public void Close();
    }
}

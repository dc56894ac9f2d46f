using Google.Hpe.Service.Ipc;

namespace Google.Play.Games.Ipc;

/// <summary>
/// A connection to a peer process that wire protocols read messages from and write messages to.
/// </summary>
public interface IMessageTransport : IAsyncByteReader, IAsyncByteWriter, IDisposable
{
    /// <summary>Whether the peer is connected.</summary>
    bool Connected { get; }

    /// <summary>
    /// Raised once when the connection opens and once when it is lost or disposed.
    /// </summary>
    event EventHandler<ConnectionStatusChangedEventArgs> ConnectionStatusChanged;

    /// <summary>
    /// Waits for the peer to connect. A zero <paramref name="timeout"/> waits without limit.
    /// </summary>
    Task OpenAsync(TimeSpan timeout = default);
}

namespace Google.Play.Games.Ipc;

/// <summary>
/// Raised by a transport when it becomes connected or loses its connection.
/// </summary>
public class ConnectionStatusChangedEventArgs : EventArgs
{
    public ConnectionStatusChangedEventArgs(bool connected)
    {
        Connected = connected;
    }

    /// <summary>Whether the transport is connected after the change.</summary>
    public bool Connected { get; }
}

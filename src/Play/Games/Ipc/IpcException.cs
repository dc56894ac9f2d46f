namespace Google.Play.Games.Ipc;

/// <summary>
/// An IPC connection failed or closed, so a message could not be sent or received whole.
/// </summary>
public class IpcException : Exception
{
    public IpcException(string message) : base(message)
    {
    }

    public IpcException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

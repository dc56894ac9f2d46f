namespace Google.Play.Games.Ipc;

/// <summary>
/// A message transport over a message-mode named pipe.
/// </summary>
public sealed class MessagePipeConnection : PipeConnection
{
    /// <param name="tag">Names the connection's log lines.</param>
    public MessagePipeConnection(IMessageNamedPipe pipe, string tag) : base(pipe, tag)
    {
    }
}

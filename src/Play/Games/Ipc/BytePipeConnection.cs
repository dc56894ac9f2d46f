namespace Google.Play.Games.Ipc;

/// <summary>
/// A message transport over a byte-mode named pipe.
/// </summary>
public sealed class BytePipeConnection : PipeConnection
{
    /// <param name="tag">Names the connection's log lines.</param>
    public BytePipeConnection(IByteNamedPipe pipe, string tag) : base(pipe, tag)
    {
    }
}

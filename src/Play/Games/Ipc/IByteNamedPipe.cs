namespace Google.Play.Games.Ipc;

/// <summary>
/// A named pipe that carries a stream of bytes with no message boundaries.
/// </summary>
public interface IByteNamedPipe : INamedPipe
{
}

namespace Google.Play.Games.Ipc;

/// <summary>
/// A named pipe whose writes arrive at the peer as separate messages.
/// </summary>
public interface IMessageNamedPipe : INamedPipe
{
}

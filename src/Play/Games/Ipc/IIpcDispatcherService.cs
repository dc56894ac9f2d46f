using System.IO.Pipes;

namespace Google.Play.Games.Ipc;

/// <summary>
/// Makes the IPC dispatcher for a connection to a peer process given as a pair of pipe streams.
/// </summary>
public interface IIpcDispatcherService<TMessage>
{
    /// <summary>
    /// The dispatcher reads the peer's messages from <paramref name="readOnlyPipeStream"/> and
    /// writes its own to <paramref name="writeOnlyPipeStream"/>.
    /// </summary>
    IIpcDispatcher<TMessage> GetIpcDispatcher(PipeStream readOnlyPipeStream, PipeStream writeOnlyPipeStream);
}

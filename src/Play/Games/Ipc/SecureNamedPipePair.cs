using Microsoft.Win32.SafeHandles;

namespace Google.Play.Games.Ipc;

/// <summary>
/// The two ends of a pipe made for a child process: the inheritable server handle to pass to the
/// child, and the transport this process uses once the child serves the pipe.
/// </summary>
public sealed class SecureNamedPipePair
{
    public SecureNamedPipePair(SafePipeHandle serverHandle, IMessageTransport messageTransport)
    {
        ServerHandle = serverHandle;
        MessageTransport = messageTransport;
    }

    public SafePipeHandle ServerHandle { get; }

    public IMessageTransport MessageTransport { get; }
}

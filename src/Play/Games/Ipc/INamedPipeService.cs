using Microsoft.Win32.SafeHandles;

namespace Google.Play.Games.Ipc;

/// <summary>
/// Creates the named pipes the service talks to other processes over: the emulator's channels,
/// its guest's vsock ports and helper processes started with an inherited pipe handle.
/// </summary>
public interface INamedPipeService
{
    /// <summary>A server pipe in message mode, under a new unique name.</summary>
    IMessageNamedPipe CreateMessageNamedPipe();

    /// <summary>A server pipe in message mode, under <paramref name="pipeName"/>.</summary>
    IMessageNamedPipe CreateMessageNamedPipe(string pipeName);

    /// <summary>
    /// A server pipe in byte mode, one of at most <paramref name="numberOfAllowedInstances"/>
    /// under <paramref name="pipeName"/>.
    /// </summary>
    IByteNamedPipe CreateByteNamedPipe(string pipeName, int numberOfAllowedInstances);

    /// <summary>
    /// A server pipe whose handle a child process inherits and serves from; another process
    /// connects to it by <paramref name="pipeName"/>.
    /// </summary>
    SafePipeHandle CreateProcessInheritableNamedPipe(string pipeName, int numberOfAllowedInstances);

    /// <summary>
    /// A pipe open only to the current user: its server end's handle is for a child process to
    /// inherit, and its client end is this process's transport to that child.
    /// </summary>
    SecureNamedPipePair CreateSecureNamedPipePair(string pipeName);
}

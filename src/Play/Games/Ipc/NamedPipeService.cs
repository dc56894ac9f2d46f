using System.IO;
using System.IO.Pipes;
using Microsoft.Win32.SafeHandles;

namespace Google.Play.Games.Ipc;

/// <summary>
/// Creates named pipes with <see cref="NamedPipeServerStream"/> and
/// <see cref="NamedPipeClientStream"/>. The pipes this process reads and writes are asynchronous;
/// the ones whose handles go to a child process are not, so the child can use them synchronously.
/// Message mode exists only on Windows; elsewhere (where .NET pipes are Unix domain sockets) the message pipes
/// are made in byte mode, which the size-prefixed frames read alike.
/// </summary>
public sealed class NamedPipeService : INamedPipeService
{
    private static readonly PipeTransmissionMode MessageMode =
        OperatingSystem.IsWindows() ? PipeTransmissionMode.Message : PipeTransmissionMode.Byte;

    public IMessageNamedPipe CreateMessageNamedPipe() =>
        CreateMessageNamedPipe($"service-ipc-{Guid.NewGuid()}");

    public IMessageNamedPipe CreateMessageNamedPipe(string pipeName) =>
        NamedPipe.Server(pipeName, new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1,
            MessageMode, PipeOptions.Asynchronous));

    public IByteNamedPipe CreateByteNamedPipe(string pipeName, int numberOfAllowedInstances) =>
        NamedPipe.Server(pipeName, new NamedPipeServerStream(pipeName, PipeDirection.InOut,
            numberOfAllowedInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous));

    public SafePipeHandle CreateProcessInheritableNamedPipe(string pipeName, int numberOfAllowedInstances) =>
        NamedPipeServerStreamAcl.Create(pipeName, PipeDirection.InOut, numberOfAllowedInstances,
            PipeTransmissionMode.Byte, PipeOptions.None, 0, 0, null, HandleInheritability.Inheritable)
            .SafePipeHandle;

    public SecureNamedPipePair CreateSecureNamedPipePair(string pipeName)
    {
        var server = NamedPipeServerStreamAcl.Create(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Message,
            PipeOptions.CurrentUserOnly, 0, 0, null, HandleInheritability.Inheritable);
        var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        return new SecureNamedPipePair(server.SafePipeHandle,
            new MessagePipeConnection(NamedPipe.Client(pipeName, client), pipeName));
    }
}

using Google.Hpe.Service.V1;
using Google.Play.Games.Ipc;
using Jab;

namespace Google.Play.Games.Service.Ipc;

/// <summary>
/// Registrations of the IPC library: the named pipe service and the dispatcher service for the
/// client process.
/// </summary>
[ServiceProviderModule]
[Singleton(typeof(INamedPipeService), typeof(NamedPipeService))]
[Singleton(typeof(IIpcDispatcherService<Datagram>), typeof(IpcDispatcherService))]
public interface IIpcServiceProvider
{
}

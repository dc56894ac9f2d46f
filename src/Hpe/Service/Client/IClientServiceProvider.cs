using Jab;

namespace Google.Hpe.Service.Client
{
    /// <summary>
    /// Registrations of the client module, of the client's state, of the local state the client is sent, of the system
    /// app launcher, and of the factories of the client's controllers, process wrappers, IPC handler, account
    /// initializer and library publisher.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(IClientStateModule), typeof(ClientStateModule))]
    [Singleton(typeof(IClient2ProcessWrapperFactory), typeof(Client2NoOpProcessWrapper.Factory))]
    [Singleton(typeof(IClientProcessWrapper.IFactory), typeof(ClientProcessWrapper.Factory))]
    [Singleton(typeof(IClientAccountInitializer.IFactory), typeof(ClientAccountInitializer.Factory))]
    [Singleton(typeof(ILocalStateModule), typeof(LocalStateModule))]
    // Each client controller hosts its own launcher, whose scope ends with that controller.
    [Transient(typeof(ISystemAppLauncher), typeof(SystemAppLauncher))]
    [Singleton(typeof(ILibraryStatePublisher.IFactory), typeof(LibraryStatePublisher.Factory))]
    [Singleton(typeof(IActiveInstanceClientControllerFactory), typeof(ActiveInstanceClientController.Factory))]
    [Singleton(typeof(ClientProcessControllerIpcHandler.Factory))]
    [Singleton(typeof(IClientProcessController.IFactory), typeof(ClientProcessController.Factory))]
    [Singleton(typeof(IClientController.IFactory), typeof(ClientController.Factory))]
    [Singleton(typeof(IClientModule), typeof(ClientModule))]
    public interface IClientServiceProvider
    {
    }
}

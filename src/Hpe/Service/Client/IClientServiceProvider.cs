using Jab;

namespace Google.Hpe.Service.Client
{
    /// <summary>
    /// Registrations of the client's state, of the local state the client is sent, of the system app launcher, and of
    /// the factories of the client process wrappers, of the client's account initializer and of its library publisher.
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
    public interface IClientServiceProvider
    {
    }
}

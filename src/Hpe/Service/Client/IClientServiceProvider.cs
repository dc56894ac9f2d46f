using Jab;

namespace Google.Hpe.Service.Client
{
    /// <summary>
    /// Registrations of the client's state and of the second client's process wrapper factory.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(IClientStateModule), typeof(ClientStateModule))]
    [Singleton(typeof(IClient2ProcessWrapperFactory), typeof(Client2NoOpProcessWrapper.Factory))]
    public interface IClientServiceProvider
    {
    }
}

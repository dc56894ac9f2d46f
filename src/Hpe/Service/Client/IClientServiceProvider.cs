using Jab;

namespace Google.Hpe.Service.Client
{
    /// <summary>
    /// Registrations of the client's state.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(IClientStateModule), typeof(ClientStateModule))]
    public interface IClientServiceProvider
    {
    }
}

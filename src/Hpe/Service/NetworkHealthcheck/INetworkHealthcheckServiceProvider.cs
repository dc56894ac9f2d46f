using Jab;

namespace Google.Hpe.Service.NetworkHealthcheck
{
    /// <summary>
    /// Registrations of the network health check module.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(INetworkHealthcheckModule), typeof(NetworkHealthcheck))]
    public interface INetworkHealthcheckServiceProvider
    {
    }
}

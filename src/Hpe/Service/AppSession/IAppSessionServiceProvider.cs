using Jab;

namespace Google.Hpe.Service.AppSession
{
    /// <summary>
    /// Registrations of the app sessions' services.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(IAppSessionMonitorUtils), typeof(AppSessionMonitorUtils))]
    public interface IAppSessionServiceProvider
    {
    }
}

using Jab;

namespace Google.Hpe.Service.Accounts.Identity
{
    /// <summary>
    /// Registrations of the factories of the accounts' identity observers.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(IdentityAccountMonitor.Factory))]
    [Singleton(typeof(IdentityFingerprintObserver.Factory))]
    public interface IAccountsIdentityServiceProvider
    {
    }
}

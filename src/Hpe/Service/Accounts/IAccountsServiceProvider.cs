using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Launch;
using Jab;

namespace Google.Hpe.Service.Accounts
{
    /// <summary>
    /// Registrations of the accounts module and the factories of its account scopes; the module starts with the
    /// <see cref="Runnable"/> stage, so the stored accounts are restored whether or not anything asks for them.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(IAccountsModule), typeof(AccountsModule))]
    [Singleton(typeof(IAccountScopeFactory), typeof(AccountScope.Factory))]
    [Singleton(typeof(IAccessTokenManagerFactory), typeof(AccessTokenManager.Factory))]
    [Transient(typeof(IEagerService<Runnable>), typeof(SelfStartingEagerService<Runnable, IAccountsModule>))]
    public interface IAccountsServiceProvider
    {
    }
}

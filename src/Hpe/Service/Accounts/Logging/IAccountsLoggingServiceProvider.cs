using Jab;

namespace Google.Hpe.Service.Accounts.Logging
{
    /// <summary>
    /// Registrations of the accounts' logging services.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(IAccountsDetailsProvider), typeof(AccountsDetailsProvider))]
    public interface IAccountsLoggingServiceProvider
    {
    }
}

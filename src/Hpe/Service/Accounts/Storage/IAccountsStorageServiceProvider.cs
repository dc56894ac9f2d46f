using Jab;

namespace Google.Hpe.Service.Accounts.Storage
{
    /// <summary>
    /// Registrations of the accounts' storage: the provider of the decorated storage and what it builds it from.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(ICredentialsStorageProvider), typeof(CredentialsStorageProvider))]
    [Singleton(typeof(AccountsStorage))]
    [Singleton(typeof(AuthStorage.Factory))]
    [Singleton(typeof(NonOnboardedAccountCleanupDecorator.Factory))]
    public interface IAccountsStorageServiceProvider
    {
    }
}

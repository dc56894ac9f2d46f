using Google.Hpe.Scoping;

namespace Google.Hpe.Service.Accounts.Storage {
  //TestIt.IgnoreDependencyChecks: Throws exception from method.
  // Singleton service to manage different implementations of storage based on their scopes and provide a single ScopedHpeAccounts
  public interface ICredentialsStorageProvider : IScopeHosted {
    /// <summary>
    /// Accounts storage which can change behavior according to the scope who is requesting for the ScopedHpe.
    /// </summary>
    Scoped<IAccountsStorage> ScopedAccountsStorage { get; }
  }
}

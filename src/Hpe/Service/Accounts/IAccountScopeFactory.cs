namespace Google.Hpe.Service.Accounts {

// TestIt.IgnoreDependencyChecks
public interface IAccountScopeFactory {
  /// <summary>
  /// Create a new AccountScope.
  /// </summary>
  AccountScope Create(AccountScope.ICallbacks accountScopeCallbacks);
}

}

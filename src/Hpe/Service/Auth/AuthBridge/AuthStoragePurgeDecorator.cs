/*
 * Wraps account storage to move data away from the legacy auth storage. On load it reads the
 * accounts state, and if that is empty it falls back to the legacy auth state converted into
 * accounts state. A metrics event records which of the three outcomes happened, and the legacy
 * storage is then overwritten with its default state in every case. Saves go straight to the
 * wrapped accounts storage.
 */
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.Accounts.Logging;
using Google.Hpe.Service.Accounts.Storage;
using Google.Hpe.Service.Accounts.Storage;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Metrics;
using Google.Play.Games.Utils.AutoFactory;
using System;
using System.Threading.Tasks;

namespace Google.Hpe.Service.Auth.AuthBridge
{
  internal class AuthStoragePurgeDecorator : IAuthStoragePurgeDecoratorTestInterface, IAccountsStorage
  {
    /// <summary>
    /// Numeric values are logged as the event descriptor, so changing them changes recorded
    /// metrics.
    /// </summary>
    private enum LoadAccountsStateResult
    {
      UNKNOWN = 0,
      ACCOUNTS_STATE_NOT_LOADED = 1,
      ACCOUNTS_STATE_LOADED = 2,
      LEGACY_AUTH_STATE_LOADED = 3
    };
    private readonly IAccountsStorage _accountsStorageWrappee;
    private readonly IAuthStorage _authStorageWrappee;
    private readonly IRecorderLogger _recorderLogger;

    /// <summary>
    /// Starts completed and is replaced by the purge save that LoadInitialState starts but does not
    /// await.
    /// </summary>
    private Task _deleteAuthDataTask = Task.CompletedTask;
    public Task DeleteAuthDataTask => _deleteAuthDataTask;

    [AutoFactory]
    internal AuthStoragePurgeDecorator(
        IAccountsStorage accountsStorage,
        IAuthStorage authStorage,
        IRecorderLogger recorderLogger)
    {
      _accountsStorageWrappee = Require.NotNull(accountsStorage);
      _authStorageWrappee = Require.NotNull(authStorage);
      _recorderLogger = Require.NotNull(recorderLogger);
    }

    /// <summary>
    /// When both stores are empty, the empty accounts state is returned and
    /// ACCOUNTS_STATE_NOT_LOADED is logged without account details. The legacy purge runs in all
    /// three cases.
    /// </summary>
    public PersistedAccountsState LoadInitialState()
    {
      PersistedAccountsState accountsState = _accountsStorageWrappee.LoadInitialState();

      if (accountsState.IsEmptyOrDefault())
      {
        AuthState authState = _authStorageWrappee.LoadInitialAuthState();
        if (authState.IsEmptyOrDefault())
        {
          _recorderLogger.LogInstantEventWithDescriptor(BattlestarEventCode.AUTH_STORAGE_PURGE_DECORATOR_RETRIEVED_STATE, (long)LoadAccountsStateResult.ACCOUNTS_STATE_NOT_LOADED);
        }
        else
        {
          accountsState = authState.ToAccountsState();
          _recorderLogger.LogInstantEventWithDescriptor(BattlestarEventCode.AUTH_STORAGE_PURGE_DECORATOR_RETRIEVED_STATE, (long)LoadAccountsStateResult.LEGACY_AUTH_STATE_LOADED, accountsState.ToAccountsDetails());
        }
      }
      else
      {
        _recorderLogger.LogInstantEventWithDescriptor(BattlestarEventCode.AUTH_STORAGE_PURGE_DECORATOR_RETRIEVED_STATE, (long)LoadAccountsStateResult.ACCOUNTS_STATE_LOADED, accountsState.ToAccountsDetails());
      }

      // Assume accountsState has been loaded. Go ahead and clear auth storage.
      _deleteAuthDataTask = _authStorageWrappee.SaveAuthStateAsync(AuthStorage.DefaultState);

      // Returns before the purge save finishes; callers that need the legacy data gone can await
      // DeleteAuthDataTask.
      return accountsState;
    }

    /// <summary>
    /// New state is written only to accounts storage, so legacy auth storage is touched only by the
    /// purge.
    /// </summary>
    public Task SaveStateAsync(PersistedAccountsState state)
    {
      // Delegate to accounts storage. No need to intercept.
      return _accountsStorageWrappee.SaveStateAsync(state);
    }

    /// <summary>
    /// Plain factory that passes its arguments straight to the constructor.
    /// </summary>
    public class Factory
    {
      public AuthStoragePurgeDecorator Create(
        IAccountsStorage accountsStorage,
        IAuthStorage authStorage,
        IRecorderLogger recorderLogger)
      {
        return new AuthStoragePurgeDecorator(accountsStorage, authStorage, recorderLogger);
      }
    }
  }
}

/*
 * Ties one Android user's observable state to its account and the emulator. On activation it takes
 * the account scope and emulator controller as guardians, hosts a PersistentRequests built over
 * the user's pending-request slice of state, and subscribes to account removal. A repeating
 * supplier rebuilds a readiness scope after each previous one is invalidated: it waits for an
 * authenticated account, then for a ready emulator and its Android user requests controller, and
 * then adopts an AndroidUserReadyScope. On invalidation it disposes the requests, unsubscribes,
 * and returns state control to the parent fully only when the account or user was removed.
 */
using System;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Utils.AutoFactory;
using Google.Play.Games.DataStore;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.AndroidUsers.API;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Games.Service.Recorder.API;

namespace Google.Hpe.Service.AndroidUsers {
  /// <summary>
  /// Controls emulator-based requests associated with a specific Android user. From a single account, there may
  /// be multiple Android users, each with a different corresponding user ID. This controller maintains
  /// state and triggers service workflows related to working with Google Play Games on PC Android users.
  /// </summary>
  public class AndroidUserScope : Scope, IAndroidUserController {
    private static readonly Logger _log = Logger.ForEnclosingType();

    /// <summary>
    /// Shared with the parent and the readiness scopes. Token and Email reread its current state on
    /// every access.
    /// </summary>
    private readonly MutableProtoObservable<AndroidUsersState.Types.AndroidUser> _androidUserState;
    private readonly IAndroidUserCreator _androidUserCreator;
    private readonly RepeatScopeSupplier<Scoped<IAndroidUserReadyController>> _readyScopeSupplier;

    /// <summary>
    /// Assigned only in InitPersistentRequests during activation, so it is null before then;
    /// OnInvalidated guards against that with ?.
    /// </summary>
    private PersistentRequests _persistentRequests;

    private readonly IEmulatorModule _emulatorModule;
    /// <summary>
    /// Set together with AccountController by AddGuardiansAsync during activation, so it is not
    /// readonly.
    /// </summary>
    private IEmulatorController _emulatorController;
    private readonly AndroidUserReadyScope.Factory _readyScopeFactory;
    private readonly IRecorderModule _recorderModule;
    private readonly IDataStore _dataStore;
    private readonly Scoped<IAccountController> _accountScope;

    public AndroidUserToken Token => _androidUserState.GetCurrentState().AndroidUserToken;
    public string Email => _androidUserState.GetCurrentState().Email;
    public IStateObservable<AndroidUsersState.Types.AndroidUser> AndroidUserState => _androidUserState.AsStateObservable;
    public Scoped<IAndroidUserController> AsScopedController { get; }
    public IAccountController AccountController { get; private set; }

    /// <summary>
    /// Depends on AccountController, which is only set once activation has run.
    /// </summary>
    public IRecorderLogger RecorderLogger => AccountController.RecorderLogger;

    /// <summary>
    /// Holds the injected dependencies so that callers pass only the per-user account scope, state
    /// and creator.
    /// </summary>
    public class Factory {
      private readonly IEmulatorModule _emulatorModule;
      private readonly AndroidUserReadyScope.Factory _readyScopeFactory;
      private readonly IRecorderModule _recorderModule;
      private readonly IDataStore _dataStore;
      
      public Factory(IEmulatorModule emulatorModule, AndroidUserReadyScope.Factory readyScopeFactory,
          IRecorderModule recorderModule, IDataStore dataStore) {
        _emulatorModule = emulatorModule;
        _readyScopeFactory = readyScopeFactory;
        _recorderModule = recorderModule;
        _dataStore = dataStore;
      }
      
      public AndroidUserScope Create(Scoped<IAccountController> accountScope,
          MutableProtoObservable<AndroidUsersState.Types.AndroidUser> androidUserState,
          IAndroidUserCreator androidUserCreator) {
        return new AndroidUserScope(_emulatorModule, _readyScopeFactory, _recorderModule,
            _dataStore, accountScope, androidUserState, androidUserCreator);
      }
    }
    
    [AutoFactory]
    private AndroidUserScope([Injected] IEmulatorModule emulatorModule, [Injected] AndroidUserReadyScope.Factory readyScopeFactory,
        [Injected] IRecorderModule recorderModule, [Injected] IDataStore dataStore,
        Scoped<IAccountController> accountScope, MutableProtoObservable<AndroidUsersState.Types.AndroidUser> androidUserState,
        IAndroidUserCreator androidUserCreator
    ) {
      _emulatorModule = Require.NotNull(emulatorModule);
      _readyScopeFactory = Require.NotNull(readyScopeFactory);
      _recorderModule = Require.NotNull(recorderModule);
      _dataStore = Require.NotNull(dataStore);
      _accountScope = Require.NotNull(accountScope);
      _androidUserState = Require.NotNull(androidUserState);
      _androidUserCreator = Require.NotNull(androidUserCreator);

      // Exposes this object as an IAndroidUserController scoped to this scope's active lifetime.
      AsScopedController = WhenActive().JustProvide(ControllerAbstractions.Of<IAndroidUserController>(this));

      // The supplier passes the previously built scope to BuildAndroidUserReadyScope, or null on
      // the first build, as the null check there relies on.
      _readyScopeSupplier = Repeatedly(BuildAndroidUserReadyScope).Greedily();
    }

    protected override async Task OnActivatingAsync() {
      (AccountController, _emulatorController) = await
          AddGuardiansAsync(_accountScope, _emulatorModule.Controller);

      InitPersistentRequests();
      AccountController.AccountRemoving += HandleAccountRemoving;
    }

    private void InitPersistentRequests() {
      // Supplies a fresh PendingRequests only when the state has none. Otherwise it passes null,
      // so the existing pending requests are kept.
      PendingRequests defaultPendingRequests = _androidUserState.GetCurrentState().PendingRequests == null
          ? new PendingRequests()
          : null;
      // Gives PersistentRequests control of only the PendingRequests field of the user's state.
      _persistentRequests = Host(new PersistentRequests(Token, _emulatorModule,
          _recorderModule.GetAccountRecorderLogger(AccountController), _dataStore, this,
          _androidUserState.SplitControl(x => x.PendingRequests, defaultPendingRequests)
      ));
    }

    private void HandleAccountRemoving(object sender, AccountRemovingEventArgs e) {
      // Acts only when this user's own email is being removed and it is the sole account.
      // Otherwise user data is kept.
      if (e.Email != Email || !e.IsSoleAccount) {
        return;
      }

      _log.Info($"Handling AccountRemoving event for {Email:PII}. Marking userdata and encryption " +
          "key for deletion.");
      // The cleanup is queued before token revocation, using the event's access token provider.
      e.AddPreRevocationTask(_emulatorController.CleanUpUserDataAsync(e.AccessTokenProvider));
    }

    private BuiltScopedEntity<IAndroidUserReadyController> BuildAndroidUserReadyScope(IScope previousScope) {
      return WhenActive().AsyncProvideFrom(async cancellationToken => {
        // Waiting for the old readiness scope to be invalidated keeps two readiness scopes from
        // being live for this user at once.
        if (previousScope != null) {
          _log.Info($"Waiting for previous android user readiness scope to be invalidated.");
          await previousScope.WaitForInvalidationAsync();
        }
        _log.Info($"User {Token} waiting for authenticated account.");
        await AccountController.WaitForNextAuthenticatedScopeAsync(cancellationToken);
        Scoped<IAuthenticatedAccountController> authenticatedScope = AccountController.GetAuthenticatedScope();
        
        // Cancels when either the caller's token fires or the authenticated scope is invalidated,
        // so a lost sign-in stops the emulator wait.
        using (LinkedCancellationToken cancellable = LinkedCancellationToken.Create(cancellationToken,
            authenticatedScope.InvalidationToken)) {
          
          // A cancellation caused by the authenticated scope being invalidated becomes
          // ScopeOperationAbortedException. Any other cancellation propagates unchanged.
          try {
            _log.Info($"User {Token} waiting for emulator to be ready.");
            await _emulatorController.WaitUntilEmulatorReadyScopeAvailableAsync(
                cancellable);
          } catch (OperationCanceledException) when (authenticatedScope.IsInvalidated) {
            throw new ScopeOperationAbortedException();
          }
          Scoped<IEmulatorReadyController> emulatorReadyScope = _emulatorController.GetEmulatorReadyScope();
          // No ScopeOperationAbortedException try..catch guard needed as the WhenActive is
          // failsafe due to _emulatorController.WaitUntilEmulatorReadyScopeAvailableAsync
          // throwing if cancellable item is cancelled
          Scoped<IEmulatorAndroidUserRequestsController> requestsControllerScope =
              await WhenActive(emulatorReadyScope)
              .BlockingReturn(s => s.GetAndroidUserRequestsController());
          
          _log.Info($"User {Token} adopting new user ready scope.");
          
          // The readiness scope is built from the shared state, the creator, the authenticated
          // scope and the emulator's requests controller, and it is then adopted as a child of
          // this scope.
          AndroidUserReadyScope readyScope = _readyScopeFactory.Create(_androidUserState,
              _androidUserCreator, authenticatedScope, requestsControllerScope);
          Adopt(readyScope);
          return readyScope.AsScopedAndroidUserReadyController;
        }
      });
    }

    private void BestEffortStartEmulator() {
      _log.Info($"User {Token} requesting emulator start");
      // The returned task is not awaited, so a failure to start does not block callers.
      _emulatorController.StartEmulatorAsync(false);
    }

    protected override void OnInvalidated() {
      _persistentRequests?.Dispose();
      AccountController.AccountRemoving -= HandleAccountRemoving;

      // AccountRemovedReason and AndroidUserRemovedReason return control fully. Any other reason
      // uses NoReturn.
      bool isUserRemovalInvalidation = FindInvalidationReason() is AccountRemovedReason or AndroidUserRemovedReason;
      _androidUserState.ReturnControlToParent(
          isUserRemovalInvalidation ? ReturnControlMode.ReturnFully : ReturnControlMode.NoReturn);
    }

    public Task WaitUntilAndroidUserReadyScopeAvailableAsync(
        System.Threading.CancellationToken cancellationToken) {
      return _readyScopeSupplier.WaitUntilAvailableAsync(cancellationToken);
    }

    public Scoped<IAndroidUserReadyController> EnsureAndroidUserReady() {
      // Requests an emulator start before returning the current scope, which may not be active
      // yet.
      BestEffortStartEmulator();
      return _readyScopeSupplier.GetCurrentScope();
    }

    public Scoped<IAndroidUserReadyController> WhenAndroidUserReady() {
      return _readyScopeSupplier.GetCurrentScope();
    }

    public Scoped<IAndroidUserReadyController> IfAndroidUserReady() {
      Scoped<IAndroidUserReadyController> scope = _readyScopeSupplier.GetCurrentScope();
      // The pattern also rejects null, so callers get the Invalidated scope rather than an
      // inactive or missing one.
      return scope is { IsActive: true } ? scope : Scoped<IAndroidUserReadyController>.Invalidated;
    }

    public void Remove() {
      // Using AndroidUserRemovedReason makes OnInvalidated return state control to the parent
      // fully.
      Invalidate<AndroidUserRemovedReason>();
    }

    public Task ResetPurchaseAuthSettingsAsync(ResetPurchaseAuthSettingsRequest request) {
      // Delegates to the hosted PersistentRequests, which exists only after activation.
      return _persistentRequests.ResetPurchaseAuthSettingsAsync(request);
    }
  }
}

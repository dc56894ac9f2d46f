/*
 * Keeps the live instance scopes, each joining an account, an Android user and an app library, and
 * mirrors them in an observable module state that is also persisted. When the emulator, PC game
 * library and app library controllers are all active, initialization loads the stored state. It
 * then either recreates the saved instances or bootstraps one for an onboarded account. Only after
 * that is the controller provided, which creates instances for onboarded accounts still lacking
 * one and starts writing every state change back to storage. Creation and removal keep the
 * _instances dictionary and the state's instance map in step, and move the foreground id as
 * needed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Scoping.ScopeHost;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Service.BackgroundWork;
using Google.Play.Games.Observables;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.AndroidUsers.API;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Games.Service.Recorder.API;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;

namespace Google.Hpe.Service.Instances;

public class InstancesModule : Module<Runnable, GooglePlayGames>, IInstancesModuleTestInterface,
  IInstancesModule, IInstancesController, IInstanceScope.IOwnerCallbacks
{
  private static readonly Logger _log = Logger.ForEnclosingType();

  private readonly IAccountsModule _accountsModule;
  private readonly IAndroidUsersModule _androidUsersModule;
  private readonly IInstanceScope.IFactory _instanceScopeFactory;
  private readonly IInstancesModuleStorage.IFactory _instancesModuleStorageFactory;
  private readonly IRecorderModule _recorderModule;
  private readonly IBackgroundWorkModule _backgroundWorkModule;
  private readonly IBssConfigurationProvider _bssConfiguration;
  private readonly IStatePersister _statePersister;

  /// <summary>
  /// Null until InitializeModuleAsync assigns it. Both PersistModuleStateAsync and the test wait
  /// depend on initialization having run first, which the Controller chain below ensures.
  /// </summary>
  private MutableObservable<PersistedInstancesModuleState> _persistedState;
  /// <summary>
  /// Assigned during initialization and used only by AddInstanceImpl to request an emulator start.
  /// </summary>
  private IEmulatorController _emulatorController;
  private IAppLibraryController _appLibraryController;

  /// <summary>
  /// Created not publishing, so subscribers see nothing until the finally block of
  /// InitializeModuleAsync calls StartPublishing, after the loaded or bootstrapped instances are in
  /// place.
  /// </summary>
  private readonly MutableProtoObservable<InstancesModuleState> _observableState = new(new InstancesModuleState(), isPublishing: false);
  public IAsyncObservable<InstancesModuleState> ObservableState => _observableState;

  /// <summary>
  /// Keyed by instance id and kept alongside state.Instances. Inserts happen under the state lock
  /// in CreateInstanceScope and removals inside Mutate, but several readers enumerate it without a
  /// lock.
  /// </summary>
  private readonly ConcurrentDictionary<InstanceId, IInstanceScope> _instances = new();
  public Scoped<IInstancesController> Controller { get; }

  public InstancesModule(IAccountsModule accountsModule, IEmulatorModule emulatorModule,
    IAndroidUsersModule androidUsersModule, IAppLibraryModule appLibraryModule,
    IPcGameLibraryModule pcGameLibraryModule, IInstancesModuleStorage.IFactory instancesModuleStorageFactory,
    IInstanceScope.IFactory instanceScopeFactory, IRecorderModule recorderModule,
    IBackgroundWorkModule backgroundWorkModule, IBssConfigurationProvider bssConfiguration,
    ForegroundInstanceMonitor.Factory foregroundInstanceMonitorFactory, IStatePersister statePersister)
  {
    _accountsModule = Require.NotNull(accountsModule);
    // These three modules are only null-checked and not stored; their controllers reach this class
    // through the WhenActive chain below.
    Require.NotNull(emulatorModule);
    _androidUsersModule = Require.NotNull(androidUsersModule);
    Require.NotNull(appLibraryModule);
    Require.NotNull(pcGameLibraryModule);
    _instancesModuleStorageFactory = Require.NotNull(instancesModuleStorageFactory);
    _instanceScopeFactory = Require.NotNull(instanceScopeFactory);
    _recorderModule = Require.NotNull(recorderModule);
    _backgroundWorkModule = Require.NotNull(backgroundWorkModule);
    _bssConfiguration = bssConfiguration;
    _statePersister = Require.NotNull(statePersister);

    ForegroundInstanceMonitor foregroundInstanceMonitor = Host(Require.NotNull(foregroundInstanceMonitorFactory).Create(this));
    foregroundInstanceMonitor.StartMonitoring();

    // Controller turns active only once all three dependency controllers are active and
    // InitializeModuleAsync has finished. This object is then provided as the
    // IInstancesController.
    Controller = WhenActive(
        emulatorModule.Controller, pcGameLibraryModule.Controller, appLibraryModule.Controller
      ).After(InitializeModuleAsync)
      .JustProvide<IInstancesController>(this);

    // Starts handling new accounts as soon as the controller is available and initialized.
    WhenActive(Controller).AsyncCall(RunAfterInitializedAsync);
  }

  /// <summary>
  /// The three controllers arrive in the order given to WhenActive. The method picks one of two
  /// start paths depending on whether storage held an InstancesModuleState.
  /// </summary>
  private async Task InitializeModuleAsync(IEmulatorController emulatorController,
    IPcGameLibraryModuleController pcGameLibraryModuleController, IAppLibraryController appLibraryController,
    CancellationToken ct)
  {
    using BackgroundWorkHandle _ = _backgroundWorkModule.StartNewBackgroundWork();

    // Stored before any await, because both RecreateInstances and BootstrapStateWithDependencies
    // call _appLibraryController.
    _emulatorController = emulatorController;
    _appLibraryController = appLibraryController;

    try
    {
      IRecorderLogger globalRecorderLogger = _recorderModule.GlobalRecorderLogger;
      IInstancesModuleStorage storage = _instancesModuleStorageFactory.Create(globalRecorderLogger);
      // The synchronous Load runs on the thread pool. The token only prevents the work from
      // starting; it does not interrupt a load already running.
      PersistedInstancesModuleState persistedState =
        await Task.Run(storage.Load, ct).ConfigureAwait(false);
      // With writeBack set, later commits from PersistModuleStateAsync are handed to the persister
      // started on the next line, which saves them through storage.SaveAsync.
      _persistedState = new MutableObservable<PersistedInstancesModuleState>(
        persistedState, writeBack: true);

      _statePersister.Run(_persistedState, storage.SaveAsync, ct);

      AccountsState accountsState =
        await _accountsModule.AccountsState.GetCurrentStateAsync(ct);
      // A null State means storage held no module state, so the bootstrap path is taken instead of
      // recreation.
      InstancesModuleState? state = persistedState.State;
      if (state is not null)
      {
        _log.Info($"Persisted state found. Recreating instances.");
        RecreateInstances(state, accountsState, pcGameLibraryModuleController, ct);
      }
      else
      {
        _log.Info($"No persisted state found. Bootstrapping.");
        BootstrapStateWithDependencies(accountsState, ct);
      }
    }
    finally
    {
      // This runs in finally so publishing starts even if loading, recreation or cancellation
      // throws.
      _observableState.StartPublishing();
    }
  }

  /// <summary>
  /// Cancellation is checked before each instance and again before cleanup. A cancelled run
  /// therefore stops without cleaning up half-recreated resources.
  /// </summary>
  private void RecreateInstances(InstancesModuleState persistedState, AccountsState accountsState,
    IPcGameLibraryModuleController pcGameLibraryModuleController, CancellationToken ct)
  {
    // Re-create instances that could have persisted over Zygote restarts.
    foreach (InstanceState instanceState in persistedState.Instances.Values)
    {
      ct.ThrowIfCancellationRequested();
      RecreateInstance(instanceState, accountsState, pcGameLibraryModuleController);
    }

    ct.ThrowIfCancellationRequested();
    // Clean-up resources that have no instances tied to them.
    _androidUsersModule.CleanUpUnlinkedAndroidUsers();
    // Cleanup runs only after every saved instance has been recreated, so users and libraries
    // relinked by those calls are already linked when the unlinked ones are cleaned up.
    _appLibraryController.CleanUpUnlinkedInstanceAppLibraries();
    pcGameLibraryModuleController.CleanUpUnlinkedPcGameLibraries();

    // This runs last because it looks ids up in _instances, which is filled only by the recreation
    // above.
    RestoreForegroundId(persistedState.ForegroundInstanceId);
  }

  /// <summary>
  /// A chain of guards, each logging and returning on failure. The scopes are rebuilt in dependency
  /// order: account, then an Android user bound to the account scope, then an app library bound to
  /// the Android user scope.
  /// </summary>
  private void RecreateInstance(InstanceState? instanceState, AccountsState accountsState,
    IPcGameLibraryModuleController pcGameLibraryModuleController)
  {
    // Requires a non-null id, a non-empty email, and non-null token and library id.
    // PcGameLibraryId is optional. For example, a state with an empty email is dropped here.
    if (instanceState?.InstanceId is not { } instanceId
        || instanceState.Associations is not
        {
          Email: { Length: > 0 } email,
          AndroidUserToken: { } androidUserToken,
          AppLibraryId: { } appLibraryId
        })
    {
      _log.Warn($"Ignoring a persisted instance state; missing or malformed data");
      return;
    }

    // If two saved states carry the same InstanceId, the first one enumerated wins.
    if (_instances.ContainsKey(instanceId))
    {
      _log.Warn($"Ignoring a persisted instance state w/ {instanceId}; already recreated");
      return;
    }

    // An account missing from the accounts state drops the instance before any scope is requested
    // for it.
    if (!accountsState.Accounts.ContainsKey(email))
    {
      _log.Warn($"Ignoring a persisted instance state w/ {instanceId};",
        $"associated account {email:PII} does not exist in AccountsModule state");
      return;
    }

    Scoped<IAccountController> accountScoped = _accountsModule.GetAccountScope(email);
    if (accountScoped.IsInvalidated)
    {
      _log.Warn($"Ignoring a persisted instance state w/ {instanceId};",
        $"associated account {email:PII} is invalidated");
      return;
    }

    Scoped<IAndroidUserController> androidUserScope =
      _androidUsersModule.RecreateAndroidUserScope(androidUserToken, accountScoped, email);
    if (androidUserScope.IsInvalidated)
    {
      _log.Warn($"Ignoring a persisted instance state w/ {instanceId});",
        $"associated android user {androidUserToken} is not active");
      return;
    }

    Scoped<AppLibraryId> appLibraryIdScope =
      _appLibraryController.RecreateInstanceAppLibraryScope(appLibraryId, androidUserScope);
    if (appLibraryIdScope.IsInvalidated)
    {
      _log.Warn($"Ignoring a persisted instance state w/ {instanceId});",
        $"associated library {appLibraryId} is invalidated");
      return;
    }

    // The PC game library scope is recreated only when an id was saved. Its result is neither
    // checked nor passed to the instance scope.
    if (instanceState.Associations.PcGameLibraryId is { } pcGameLibraryId)
    {
      pcGameLibraryModuleController.RecreatePcGameLibraryScope(pcGameLibraryId, accountScoped);
    }

    _log.Info($"Recreating instance, {instanceId}");
    // The saved state is reused, so its InstanceId is kept. Foreground is not set here;
    // RestoreForegroundId chooses it once all instances exist.
    CreateInstanceScope(accountScoped, androidUserScope, appLibraryIdScope, instanceState,
      false);
  }

  /// <summary>
  /// Example: if the saved foreground id X belonged to an instance skipped above, X is not in
  /// _instances, so the first instance enumerated becomes foreground. With no instances, the
  /// foreground id is left as it was.
  /// </summary>
  private void RestoreForegroundId(InstanceId? persistedForegroundId)
  {
    if (persistedForegroundId is not null &&
        _instances.TryGetValue(persistedForegroundId, out IInstanceScope foregroundScope))
    {
      SetAsForeground(foregroundScope);
    }
    else if (_instances.Values.FirstOrDefault() is { } instanceScope)
    {
      _log.Warn($"No {persistedForegroundId is not null:persisted instance matches the |}persisted foreground id,",
        $"using first available instance w/ ID {instanceScope.InstanceId} for foreground.");
      SetAsForeground(instanceScope);
    }
  }

  /// <summary>
  /// Android users are reset before anything is created. The finally block checks cancellation and
  /// cleans up unlinked app libraries on every exit, including the early returns.
  /// </summary>
  private void BootstrapStateWithDependencies(AccountsState accountsState, CancellationToken ct)
  {
    // If recorded data is incorrect and the guards go off, we have a stale state that needs reset.
    _androidUsersModule.Reset();
    try
    {
      // Only the first onboarded account enumerated gets an instance here. Any other onboarded
      // accounts are covered later by StartHandlingOnboardedAccounts.
      if (accountsState.Accounts.Values.FirstOrDefault(a => a.IsOnboarded) is not {} onboardedAccount)
      {
        // We have no onboarded accounts and no persisted data to read. No need to bootstrap.
        _log.Info($"No onboarded accounts, no need to bootstrap.");
        return;
      }

      Scoped<IAccountController> accountScoped = _accountsModule.GetAccountScope(onboardedAccount.Email);
      if (accountScoped.IsInvalidated)
      {
        _log.Error($"Unexpectedly invalid AccountScope associated with onboarded account",
          $"{onboardedAccount.Email:PII}");
        return;
      }

      // This is a broken state that shouldn't happen in practice; we'll create a Android User even w/o an Instance.
      (AndroidUserToken androidUserToken, Scoped<IAndroidUserController> androidUserScope) =
        _androidUsersModule.CreateAndroidUser(accountScoped, onboardedAccount.Email);
      if (androidUserScope.IsInvalidated)
      {
        _log.Error($"Unexpectedly invalidated system user scope after creating first Android User,",
          $"failed to bootstrap instance for onboarded account {onboardedAccount.Email:PII}");
        return;
      }

      // Connect system android users to the sys library
      Scoped<AppLibraryId> appLibraryIdScope =
        _appLibraryController.RecreateInstanceAppLibraryScope(AppLibraryModuleState.SysUserLibraryId,
          androidUserScope);

      if (appLibraryIdScope.IsInvalidated)
      {
        _log.Error($"Unexpectedly invalidated system library scope,",
          $"failed to bootstrap instance for onboarded account {onboardedAccount.Email:PII}");
        return;
      }

      // In MultiUser only the creator of the PcGameLibParent is connected to a PcGameLibrary.
      // Let's relax the SDKs assumption for the bootstrap case and not connect the system users to th PcGameLibrary.
      var instanceState = new InstanceState
      {
        Associations = new InstanceAssociations
        {
          Email = onboardedAccount.Email,
          AndroidUserToken = androidUserToken,
          AppLibraryId = AppLibraryModuleState.SysUserLibraryId
        }
      };

      _log.Info($"Bootstrapping instance for onboarded account {onboardedAccount.Email:PII}");
      // The state has no InstanceId, so CreateInstanceScope generates one, and the instance
      // becomes foreground.
      CreateInstanceScope(accountScoped, androidUserScope, appLibraryIdScope, instanceState, true);
    }
    finally
    {
      ct.ThrowIfCancellationRequested();
      _appLibraryController.CleanUpUnlinkedInstanceAppLibraries();
    }
  }

  /// <summary>
  /// Runs once Controller is active. It sets the profile callback and creates the missing
  /// instances, then stays in the persist loop until the token is cancelled.
  /// </summary>
  private async Task RunAfterInitializedAsync(CancellationToken ct)
  {
    SetUserProfileProviderInAppLibraryModule();
    StartHandlingOnboardedAccounts(await _accountsModule.AccountsState.GetCurrentStateAsync(ct));

    await PersistModuleStateAsync(ct);
  }

  private void SetUserProfileProviderInAppLibraryModule()
  {
    // Returns the first instance whose library matches, or null. The callback then yields null
    // instead of a profile.
    static IInstanceController GetInstanceController(ICollection<IInstanceScope> instances,
      AppLibraryId appLibraryId)
    {
      return instances.FirstOrDefault(x => x.AppLibraryId == appLibraryId);
    }

    // The lambda reads _instances.Values on every call, so instances added or removed later are
    // seen.
    _appLibraryController.SetUserProfileProviderCallback(appLibraryId =>
      GetInstanceController(_instances.Values, appLibraryId)?.GetUserProfile());
  }

  private async Task PersistModuleStateAsync(CancellationToken ct)
  {
    // Each state yielded is wrapped and committed. The write-back set up during initialization
    // carries it to storage.
    await foreach (InstancesModuleState instancesModuleState in _observableState.LatestChangesAsync(ct))
    {
      _persistedState.Commit(new PersistedInstancesModuleState { State = instancesModuleState }
      );
    }
  }

  /// <summary>
  /// Waits on the inner state first, since its changes feed the persisted state. Returns true if
  /// either of the two had updates to process.
  /// </summary>
  async Task<bool> IInstancesModuleTestInterface.ProcessAllStateChangesAsync()
  {
    bool didUpdateInner = await _observableState.ForTests.WaitUntilIdleAsync();
    bool didUpdatePersistedState = await _persistedState.ForTests.WaitUntilIdleAsync();
    return didUpdateInner || didUpdatePersistedState;
  }

  Scoped<IInstanceController> IInstancesController.GetInstanceScope(InstanceId instanceId)
  {
    return GetInstanceScope(instanceId);
  }

  /// <summary>
  /// Takes the same lock CreateInstanceScope holds, so the foreground id is not read while an
  /// instance is being added.
  /// </summary>
  Scoped<IInstanceController> IInstancesController.GetForegroundInstanceScope()
  {
    using Lock l = Lock.On(_observableState.SyncRoot);
    return GetInstanceScope(_observableState.GetCurrentState().ForegroundInstanceId);
  }

  /**
   *  Retrieves an existing AppLibraryId from an AndroidUserToken by checking all the instances' states.
   *  This is here and not in the AppLibrary module because of two reasons:
   *  1. The AppLibrary only has one AppLibraryId, the set of all InstanceAssociations would be unnecessary associations
   *  2. The InstancesModule listens to both the Accounts and the AndroidUsers modules, while there is no connection between them
   */

  public AppLibraryId? FindAppLibraryIdByAndroidUserToken(AndroidUserToken androidUserToken)
  {
    // The empty token returns null before scanning, so it never matches an instance whose
    // association holds the empty token.
    if (androidUserToken.Equals(AndroidUserToken.EmptyToken))
    {
      return null;
    }

    // Returns the library of the first instance enumerated with this token.
    foreach (InstanceState instanceState in _observableState.GetCurrentState().Instances.Values)
    {
      if (instanceState.Associations.AndroidUserToken == androidUserToken)
      {
        return instanceState.Associations.AppLibraryId;
      }
    }

    return null;
  }

  public InstanceAssociations FindAssociationsByInstanceId(InstanceId instanceId)
  {
    // A null id and an unknown id both give null; the latter through FirstOrDefault.
    if (instanceId == null)
    {
      return null;
    }

    return _observableState.GetCurrentState().Instances.Values
      .Where(instance => instance.InstanceId.Equals(instanceId))
      .Select(instance => instance.Associations)
      .FirstOrDefault();
  }

  /// <summary>
  /// Null or unknown ids give the invalidated scope instead of throwing, so callers must check
  /// IsInvalidated.
  /// </summary>
  private Scoped<IInstanceController> GetInstanceScope(InstanceId instanceId)
  {
    if (instanceId is not null && _instances.TryGetValue(instanceId, out IInstanceScope instanceScope))
    {
      return instanceScope.AsScopedController;
    }

    return Scoped<IInstanceController>.Invalidated;
  }

  /// <summary>
  /// Instances added through the controller always become foreground and may boot the emulator.
  /// </summary>
  Scoped<IInstanceController> IInstancesController.AddInstance(IAccountController account)
  {
    return AddInstanceImpl(account.GetEnclosingAccountScope(), account.Email,
      setAsForeground: true, bootEmulator: true);
  }

  private Scoped<IInstanceController> AddInstanceImpl(Scoped<IAccountController> accountScope,
    string email, bool setAsForeground, bool bootEmulator)
  {
    (AndroidUserToken androidUserToken, Scoped<IAndroidUserController> androidUserScope) =
      _androidUsersModule.CreateAndroidUser(accountScope, email);

    // The emulator starts only if the caller asked for it and the policy allows it. The start task
    // is not awaited here; it is handed to BackgroundOperations.
    if (bootEmulator && _bssConfiguration.LaunchEmulatorOnOnboardingCompletedPolicy)
    {
      _log.Info($"Requesting emulator start to create user {androidUserToken}");
      BackgroundOperations.Add(_emulatorController.StartEmulatorAsync(false));
    }

    (AppLibraryId appLibraryId, Scoped<AppLibraryId> appLibraryIdScope) =
      _appLibraryController.CreateInstanceAppLibrary(androidUserScope, androidUserToken);

    var instanceState = new InstanceState
    {
      Associations = new InstanceAssociations
      {
        Email = email, AndroidUserToken = androidUserToken, AppLibraryId = appLibraryId
      }
    };

    // Unlike the bootstrap, each added instance gets a new app library created for its Android
    // user.
    return CreateInstanceScope(accountScope, androidUserScope, appLibraryIdScope, instanceState,
      setAsForeground);
  }

  /// <summary>
  /// The whole body runs under the state lock, so generating a fresh id and inserting into
  /// _instances cannot interleave with another creation.
  /// </summary>
  private Scoped<IInstanceController> CreateInstanceScope(Scoped<IAccountController> accountScope,
    Scoped<IAndroidUserController> androidUserScope, Scoped<AppLibraryId> appLibraryIdScope,
    InstanceState initialInstanceState, bool setAsForeground)
  {
    using Lock l = Lock.On(ObservableState.SyncRoot);

    InstanceId instanceId = initialInstanceState.InstanceId;
    if (instanceId is null)
    {
      // Draws new GUID strings until one is not already a key in _instances, then writes the id
      // back into the state.
      do
      {
        instanceId = new InstanceId(Guid.NewGuid().ToString());
      } while (_instances.ContainsKey(instanceId));

      initialInstanceState.InstanceId = instanceId;
    }

    // SplitControl gives the instance its own observable over state.Instances[instanceId], seeded
    // with the initial state. Its writes show up in the module state.
    MutableProtoObservable<InstanceState> instanceStateControl =
      _observableState.SplitControl(state => state.Instances[instanceId], initialInstanceState);

    IInstanceScope instanceScope =
      _instanceScopeFactory.Create(this, accountScope, androidUserScope, appLibraryIdScope,
        instanceStateControl);

    // Adopting the scope ties the instance's lifetime to this module.
    Adopt(instanceScope.AsScope);

    _instances[instanceId] = instanceScope;
    _log.Info($"Added Instance {instanceId},",
      $"ac {initialInstanceState.Associations.Email:PII},",
      $"{initialInstanceState.Associations.AndroidUserToken},", $"{initialInstanceState.Associations.AppLibraryId},",
      $"{initialInstanceState.Associations.PcGameLibraryId}");

    if (setAsForeground)
    {
      SetAsForeground(instanceScope);
    }

    // Not awaited: the returned task waits in the background for this scope to be invalidated,
    // then runs the cleanup.
    ProcessInstanceInvalidationAsync(instanceScope, androidUserScope);

    return instanceScope.AsScopedController;
  }

  void IInstanceScope.IOwnerCallbacks.SetAsForeground(IInstanceScope instance) => SetAsForeground(instance);

  /// <summary>
  /// The state is changed before any notification, so the controllers being notified already see
  /// the new foreground id.
  /// </summary>
  private void SetAsForeground(IInstanceScope instance)
  {
    using (_observableState.Mutate(out InstancesModuleState state))
    {
      state.ForegroundInstanceId = instance.InstanceId;
    }

    _log.Info($"Foreground instance is now {instance.InstanceId}");
    NotifyForegroundInstance(instance);
  }

  private void NotifyForegroundInstance(IInstanceScope instance)
  {
    // BlockingCall runs the action against the instance's controller, which sets the account as
    // foreground and points the global recorder at that account.
    WhenActive(instance.AsScopedController).BlockingCall(controller =>
    {
      // This is currently required for account-level metrics to be correct. Might not be longterm.
      controller.AccountController.SetAsForeground();
      // To permanently supply the correct account association for GlobalRecorderLogger based telemetry stuff.
      _recorderModule.SetGlobalRecorderAccountPreference(controller.AccountController);
    });
  }

  private async Task ProcessInstanceInvalidationAsync(IInstanceScope instanceScope,
    Scoped<IAndroidUserController> androidUserScope)
  {
    // ConfigureAwait(false) lets the cleanup continue on any thread, not on the creating context.
    await instanceScope.AsScope.WaitForInvalidationAsync().ConfigureAwait(false);

    IScopeInvalidationReason? reason = instanceScope.AsScope.FindInvalidationReason();
    // We should only run cleanup on distinctive reasons for being invalidated.
    if (reason is not (InstanceRemovedReason or AccountRemovedReason))
    {
      return;
    }

    // The Android user is removed only for an explicit instance removal and only while its scope
    // is valid. On account removal, just the instance entries are dropped.
    if (reason is InstanceRemovedReason && androidUserScope.IsValid)
    {
      await WhenActive(androidUserScope).BlockingCall(androidUser => androidUser.Remove());
    }

    RemoveInstanceFromStates(instanceScope.InstanceId);
  }

  /// <summary>
  /// The dictionary and the state map are updated inside one Mutate. If the removed instance was
  /// foreground, the first remaining instance takes over; with none left, FirstOrDefault gives a
  /// null id and instance, which clears the foreground and skips notification.
  /// </summary>
  private void RemoveInstanceFromStates(InstanceId instanceId)
  {
    IInstanceScope newForegroundInstance = null;
    using (_observableState.Mutate(out InstancesModuleState state))
    {
      _instances.TryRemove(instanceId, out _);
      state.Instances.Remove(instanceId);

      // Rebase foreground id if it was removed.
      if (Equals(state.ForegroundInstanceId, instanceId))
      {
        (InstanceId nextForegroundInstanceId, IInstanceScope nextForegroundInstance) =
          _instances.FirstOrDefault();
        newForegroundInstance = nextForegroundInstance;
        state.ForegroundInstanceId = nextForegroundInstanceId;
      }
    }

    // Notification happens after Mutate is disposed, outside the state change.
    if (newForegroundInstance is not null)
    {
      NotifyForegroundInstance(newForegroundInstance);
    }
  }

  private void StartHandlingOnboardedAccounts(AccountsState accountsState)
  {
    // Emails are snapshotted under the lock, and the instances are created afterwards, because
    // CreateInstanceScope takes the same lock itself.
    ISet<string> emailsWithExistingInstances;
    using (Lock.On(ObservableState.SyncRoot))
    {
      emailsWithExistingInstances = _instances.Values.Select(instance => instance.Email).ToHashSet();
    }

    // Create instances for each onboarded account that doesn't have one yet.
    foreach (AccountsState.Types.Account account in accountsState.Accounts.Values.Where(account =>
               account.IsOnboarded && !emailsWithExistingInstances.Contains(account.Email)))
    {
      _log.Info($"Creating instance for existing onboarded account {account.Email:PII}");
      // Only the account matching ForegroundAccountEmail becomes foreground, and the emulator is
      // not booted for these accounts.
      AddInstanceImpl(_accountsModule.GetAccountScope(account.Email), account.Email,
        setAsForeground: accountsState.ForegroundAccountEmail == account.Email, bootEmulator: false);
    }
  }
}

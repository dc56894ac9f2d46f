/*
 * Tracks the Android users that the service runs on the emulator, keyed by AndroidUserToken. It
 * creates or recreates a scope for each user, mirrors their state into a persisted form that is
 * saved in the background, and runs a loop that removes emulator users the service no longer has.
 * The constructor loads persisted state and starts saving it. RecreateAndroidUserScope is allowed
 * only before CleanUpUnlinkedAndroidUsers, CreateAndroidUser only after it, and
 * CleanUpUnlinkedAndroidUsers starts the reusability observable, the clean-up loop and the
 * persistence loop. The system user (token SystemUserToken, serial number 0) moves through
 * SystemUserReusability values: NotSet, NotEmpty, NotEmptyAndMarkedForRemoval, then Empty, and
 * back to NotSet when the emulator is stopped.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.AndroidUsers.API;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Games.Service.Recorder.API;
using Google.Play.Games.Logging;

namespace Google.Hpe.Service.AndroidUsers;

public class AndroidUsersModule : Module<Runnable>, IAndroidUsersModuleTestInterface, IAndroidUsersModule
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    /// <summary>
    /// Used for emulator stops, user removals and system-user clearing, and passed to new user
    /// creators.
    /// </summary>
    private readonly IEmulatorModule _emulatorModule;
    private readonly IRecorderModule _recorderModule;
    private readonly AndroidUserScope.Factory _androidUserScopeFactory;
    /// <summary>
    /// Live state of all Android users, shared through the state holder. Its SyncRoot is the main
    /// lock for scope bookkeeping and system-user reusability.
    /// </summary>
    private readonly MutableProtoObservable<AndroidUsersState> _androidUsersState;
    /// <summary>
    /// Removes a non-system user from the emulator by user id through the Android user requests
    /// controller.
    /// </summary>
    private readonly AndroidUserRemover _androidUserRemover;
    /// <summary>
    /// Created in the constructor from the factory with the recorder's global logger. It loads and
    /// saves persisted state and the legacy system-user data.
    /// </summary>
    private readonly IAndroidUsersStorage _storage;
    private readonly IStatePersister _statePersister;

    /// <summary>
    /// Maps each live token to its scope. Entries are added in CreateAndroidUserImpl and removed in
    /// OnInternalStateReturn when the scope's split state is returned.
    /// </summary>
    private readonly ConcurrentDictionary<AndroidUserToken, AndroidUserScope> _androidUserScopes =
        new();

    /// <summary>
    /// Persisted copy of the users plus system-user reusability. The state persister saves each
    /// committed value through _storage.SaveAsync.
    /// </summary>
    private readonly MutableProtoObservable<PersistedAndroidUsersState> _internalState = new(
        new PersistedAndroidUsersState(), isDebugMessagingEnabled: true);

    /// <summary>
    /// Set only in InitializeSystemUserReusabilityObservable, so it is null until
    /// CleanUpUnlinkedAndroidUsers runs. It decides whether the next created user takes the system
    /// user token.
    /// </summary>
    private MutableObservable<SystemUserReusability> _systemUserReusabilityObservable;
    /// <summary>
    /// Set at the start of RunCleanUpTaskAsync, so it stays null until the clean-up loop has
    /// started.
    /// </summary>
    private IAsyncObservable<CleanUpTaskState> _cleanUpTaskStateObservable;
    /// <summary>
    /// Flips from false to true exactly once, in CleanUpUnlinkedAndroidUsers. It divides the
    /// recreate phase from the create phase.
    /// </summary>
    private AtomicBoolean _isRestorationCompleted;

    public AndroidUsersModule(IEmulatorModule emulatorModule,
        IRecorderModule recorderModule,
        IAndroidUsersStorageFactory storageFactory,
        AndroidUserScope.Factory androidUserScopeFactory,
        AndroidUsersStateHolder androidUsersStateHolder, IStatePersister statePersister)
    {
        _emulatorModule = Require.NotNull(emulatorModule);
        _recorderModule = Require.NotNull(recorderModule);
        _androidUserScopeFactory = Require.NotNull(androidUserScopeFactory);
        _androidUsersState = Require.NotNull(androidUsersStateHolder).State;
        _statePersister = Require.NotNull(statePersister);

        _androidUserRemover = new AndroidUserRemover(_emulatorModule);
        // _storage must be assigned before InitializePersistentData, which loads from it.
        _storage = Require.NotNull(storageFactory).Create(recorderModule.GlobalRecorderLogger);
        InitializePersistentData();
    }

    public IStateObservable<AndroidUsersState> ObservableAndroidUsersState =>
        _androidUsersState.AsStateObservable;

    public Scoped<IAndroidUserController> GetAndroidUserController(AndroidUserToken token)
    {
        // Holding the state lock keeps this lookup from racing with OnInternalStateReturn, which
        // removes scopes under the same lock.
        using var _ = Lock.On(_androidUsersState.SyncRoot);

        return _androidUserScopes.TryGetValue(token, out var androidUserScope)
            ? androidUserScope.AsScopedController
            : Scoped<IAndroidUserController>.Invalidated;
    }

    public Scoped<IAndroidUserController> CreateHeadlessSystemUserScope(
        IAccountController accountController = null)
    {
        // This scope is adopted by the module, but it is neither added to _androidUserScopes nor
        // given an entry in the users state.
        var scope = new HeadlessSystemUserScope(_emulatorModule, _recorderModule,
            accountController);
        Adopt(scope);
        return scope.AsScopedController;
    }

    private async Task ClearSystemUserIfNeededAsync(IEmulatorController emulatorController)
    {
        // The system user is cleared only after the clean-up loop has marked it for removal. If
        // ClearAsync fails, the mark stays, so a later loop pass tries again.
        if (_systemUserReusabilityObservable.GetCurrentState() ==
            SystemUserReusability.NotEmptyAndMarkedForRemoval)
        {
            var systemUserClearerScope = Host(new AndroidUserClearer(_emulatorModule,
                emulatorController));
            // Id 0 is the system user's Android user id.
            if (await systemUserClearerScope.ClearAsync(0))
            {
                SetSystemUserReusability(SystemUserReusability.Empty);
            }
        }
    }

    private void InitializePersistentData()
    {
        // The loaded state is committed before the persister starts, so the first value the
        // persister sees is what was on disk.
        _internalState.Commit(_storage.Load());
        _statePersister.Run(_internalState, _storage.SaveAsync, ModuleShutdownToken);
    }

    private void InitializeSystemUserReusabilityObservable()
    {
        var systemUserReusability = _internalState.GetCurrentState().SystemUserReusability;
        // A system user that is present in live state while the persisted reusability is still
        // NotSet is treated as already in use. This keeps it from being handed out again as a
        // fresh system user.
        if (_androidUsersState.GetCurrentState().AndroidUsers
                .ContainsKey(AndroidUsersConstants.SystemUserToken) &&
            systemUserReusability == SystemUserReusability.NotSet)
        {
            systemUserReusability = SystemUserReusability.NotEmpty;
        }

        // Sharing the users state SyncRoot means reusability commits are serialized with the scope
        // and state changes made under that lock.
        _systemUserReusabilityObservable =
            new MutableObservable<SystemUserReusability>(systemUserReusability,
                syncRoot: _androidUsersState.SyncRoot);
    }

    /// <summary>
    /// This method implements AndroidUsersModule's 'Android User Restoration' feature.
    ///
    /// Android User Restoration works by first reading Android User data from disk and after
    ///  reusing prior Android Users (so that Players can progress from where they left off).
    /// As a final step before starting service, Restoration removes from Emulator all Android Users
    ///  that were not re-created.
    ///
    /// For Restoration to happen correctly, this API method has to be explicitly called,
    ///  but *only* after all required Android User tokens have already been re-created and
    ///  re-added to [RecreateAndroidUserScope]
    /// </summary>
    public void CleanUpUnlinkedAndroidUsers()
    {
        // CompareAndSet makes a second call fail the Require instead of starting a second clean-up
        // loop and persistence loop.
        Require.True(_isRestorationCompleted.CompareAndSet(false, true),
            $"{nameof(CleanUpUnlinkedAndroidUsers)} cannot be called multiple times");

        // Must run before the two tasks below, because both read _systemUserReusabilityObservable.
        // The tasks are started without being awaited and run until ModuleShutdownToken.
        InitializeSystemUserReusabilityObservable();
        RunCleanUpTaskAsync();
        UpdatePersistedStateAsync();
    }

    public void Reset()
    {
        // Lock order is the users state first, then the internal state. Any other code that takes
        // both locks has to use the same order to avoid deadlock.
        using (Lock.On(_androidUsersState.SyncRoot))
        {
            using (Lock.On(_internalState.SyncRoot))
            {
                _androidUsersState.Commit(new AndroidUsersState());
                _internalState.Commit(new PersistedAndroidUsersState());
            }
        }

        CleanUpUnlinkedAndroidUsers();
    }

    /// <summary>
    /// Keep persisted state (<see cref="_internalState"/>) up to date with Android Users state.
    /// </summary>
    private async Task UpdatePersistedStateAsync()
    {
        // Any change to the users or to system-user reusability yields a new pair, so the
        // persisted copy follows both.
        var persistedAndReusabilityState = _androidUsersState.Combine(
            _systemUserReusabilityObservable,
            (s1, s2) => new PersistedAndReusabilityState(s1, s2));

        await foreach (var (_, state) in persistedAndReusabilityState.AllChangesAsync(ModuleShutdownToken))
        {
            // ToPersistent builds a fresh object from the whole pair, so each commit replaces the
            // persisted state entirely.
            _internalState.Commit(ToPersistent(state.AndroidUsersState, state.SystemUserReusability));
        }
    }

    async Task IAndroidUsersModuleTestInterface.ProcessAllStateChangesAsync()
    {
        // Waits in turn for the users state and the persisted state to finish their pending
        // notifications.
        await ((IAsyncObservableTestInterface<AndroidUsersState>)_androidUsersState)
            .WaitUntilIdleAsync();
        await ((IAsyncObservableTestInterface<PersistedAndroidUsersState>)_internalState)
            .WaitUntilIdleAsync();
        // The clean-up observable is awaited only once RunCleanUpTaskAsync has created it.
        if (_cleanUpTaskStateObservable is IAsyncObservableTestInterface<CleanUpTaskState>
            cleanUpTaskStateTestInterface)
        {
            await cleanUpTaskStateTestInterface.WaitUntilIdleAsync();
        }
    }
    
    bool IAndroidUsersModuleTestInterface.IsRestorationCompleted => _isRestorationCompleted.Value;
    IStateObservable<SystemUserReusability> IAndroidUsersModuleTestInterface.SystemUserReusabilityObservable =>
        _systemUserReusabilityObservable.AsStateObservable;

    /// <summary>
    /// Recreates Android User scope for an Android User that already exists on disk, e.g. as
    /// a result of Restoration.
    /// </summary>
    public Scoped<IAndroidUserController> RecreateAndroidUserScope(
        AndroidUserToken androidUserToken, Scoped<IAccountController> accountScope,
        string email)
    {
        // After CleanUpUnlinkedAndroidUsers, any user that was not recreated may already have been
        // removed from the emulator, so recreation is refused then.
        Require.False(_isRestorationCompleted.Value,
            $"{nameof(RecreateAndroidUserScope)} must not be called after " +
            $"{nameof(CleanUpUnlinkedAndroidUsers)}");

        // Only tokens found in the persisted state loaded at startup can be recreated. Unknown
        // tokens return an invalidated scope.
        if (!_internalState.GetCurrentState().AndroidUsers.TryGetValue(androidUserToken,
                out var persistedData))
        {
            _log.Warn($"No persisted data for android user token {androidUserToken}");
            return Scoped<IAndroidUserController>.Invalidated;
        }

        // A token that already has a live scope is rejected, so one token never gets two scopes.
        if (_androidUserScopes.ContainsKey(androidUserToken))
        {
            _log.Warn($"Unexpected repeated call to recreate for android user token {androidUserToken}");
            return Scoped<IAndroidUserController>.Invalidated;
        }

        _log.Info($"Recreating user {androidUserToken} scope with persisted data:",
            $"[UserId={persistedData.UserId},",
            $"DeviceId={persistedData.DeviceId},",
            $"ConsistencyToken={persistedData.BattlestarConsistencyToken}]");

        // The token is reused as is. It is the system user only when it equals SystemUserToken,
        // whatever the current reusability value.
        return CreateAndroidUserImpl(androidUserToken, accountScope, email,
            isSystemUser: androidUserToken == AndroidUsersConstants.SystemUserToken,
            persistedData);
    }

    ///<summary>
    /// The result is a <see cref="AndroidUserToken"/>. If the scope is valid, it represents an
    /// opaque, non-empty token. Otherwise, it's a default, empty token.
    ///</summary>
    public (AndroidUserToken, Scoped<IAndroidUserController>)
        CreateAndroidUser(Scoped<IAccountController> accountScope, string email)
    {
        // Before this flag is set, the reusability observable does not exist yet.
        Require.True(_isRestorationCompleted.Value,
            $"{nameof(CreateAndroidUser)} must not be called before " +
            $"{nameof(CleanUpUnlinkedAndroidUsers)}");

        using (Lock.On(_androidUsersState.SyncRoot))
        {
            // The first user created while reusability is NotSet (at startup with no system user,
            // or after the clean-up loop stopped the emulator) becomes the system user. Any later
            // user gets a new GUID token.
            var isSystemUser = _systemUserReusabilityObservable.GetCurrentState() ==
                               SystemUserReusability.NotSet;
            var token = isSystemUser
                ? AndroidUsersConstants.SystemUserToken
                : AndroidUserToken.FromNewGuid();

            var scope = CreateAndroidUserImpl(token, accountScope, email, isSystemUser);

            // An invalid scope is returned with the default, empty token, not a fresh GUID.
            // Callers should therefore check the scope's validity rather than rely on the token
            // alone.
            if (!scope.IsValid)
            {
                token = AndroidUserToken.EmptyToken;
            }

            // Reusability moves to NotEmpty only when the scope is valid, so a failed system-user
            // creation leaves it NotSet and the next request tries the system user again.
            if (isSystemUser && scope.IsValid)
            {
                SetSystemUserReusability(SystemUserReusability.NotEmpty);
            }

            return (token, scope);
        }
    }

    public AndroidUserToken FindAndroidUserTokenById(AndroidUserId androidUserId)
    {
        // A null id maps to the empty token rather than throwing.
        if (androidUserId == null)
        {
            return AndroidUserToken.EmptyToken;
        }

        // Linear scan of the current state. The first user whose UserId equals the given id wins,
        // and no match gives the empty token.
        foreach (var (token, androidUser) in _androidUsersState.GetCurrentState().AndroidUsers)
        {
            if (androidUserId.Equals(androidUser.UserId))
            {
                return token;
            }
        }

        return AndroidUserToken.EmptyToken;
    }

    private void SetSystemUserReusability(SystemUserReusability mode)
    {
        _log.Info($"Setting system user reusability mode to [{mode}].");
        // Each commit feeds both the clean-up loop and the persistence loop through their combined
        // observables.
        _systemUserReusabilityObservable.Commit(mode);
    }

    /// <summary>
    /// Don't call this method without holding <see cref="_androidUsersState"/> sync root lock 
    /// </summary>
    private Scoped<IAndroidUserController> CreateAndroidUserImpl(AndroidUserToken token,
        Scoped<IAccountController> accountScope, string email, bool isSystemUser,
        PersistedAndroidUsersState.Types.PersistedAndroidUser persistedData = null)
    {
        // An invalidated account yields an invalidated scope before anything is added to state or
        // to the scope map.
        if (accountScope.IsInvalidated)
        {
            _log.Warn($"Skipping user {token} scope creation due to invalidated account {email:PII}");
            return Scoped<IAndroidUserController>.Invalidated;
        }

        // The system user uses a provider and is not created on the emulator. Other users get a
        // creator bound to the emulator module.
        IAndroidUserCreator userCreator = isSystemUser
            ? new AndroidSystemUserProvider()
            : new AndroidUserCreator(_emulatorModule);

        _log.Info($"Initializing scope for user {token} [{email:PII}, systemUser={isSystemUser}]");

        // New users start in Init running state. Fields from persisted data are copied over this
        // default below.
        var androidUser = new AndroidUsersState.Types.AndroidUser
        {
            RunningState = AndroidUsersState.Types.AndroidUserRunningState.Init,
            AndroidUserToken = token,
            Email = email
        };

        if (persistedData != null)
        {
            androidUser.UserId = persistedData.UserId;
            androidUser.DeviceId = persistedData.DeviceId;
            androidUser.BattlestarConsistencyToken = persistedData.BattlestarConsistencyToken;
            androidUser.UserSerialNumber = persistedData.UserSerialNumber;
            androidUser.IsSignedIn = persistedData.IsSignedIn;
            androidUser.PendingRequests = persistedData.PendingRequests;
        }

        // The system user always has user id 0 and serial number 0, whatever was persisted.
        if (isSystemUser)
        {
            androidUser.UserId = new AndroidUserId()
            {
                Id = 0
            };

            androidUser.UserSerialNumber = 0;

            // Falls back to device info from legacy storage when no device id was persisted or it
            // is 0. A default legacy device id leaves the fields unchanged.
            if (persistedData?.DeviceId is null or 0)
            {
                var (deviceId, consistencyToken) = _storage.LoadLegacySystemUserDeviceInfo();
                
                if (deviceId != default)
                {
                    _log.Info($"Restored device info from emulator state for system user",
                        $"[DeviceId={deviceId},",
                        $"ConsistencyToken={consistencyToken}]"
                        );
                    
                    androidUser.DeviceId = deviceId;
                    androidUser.BattlestarConsistencyToken = consistencyToken;
                }
            }

            // A ResetPurchaseAuthSettings request from legacy storage is used only when none was
            // persisted, and PendingRequests is created if it is missing.
            if (persistedData?.PendingRequests?.ResetPurchaseAuthSettingsRequest is null)
            {
                var legacyResetPurchaseAuthSettingsRequest =
                    _storage.LoadLegacyResetPurchaseAuthSettingsRequest();

                if (legacyResetPurchaseAuthSettingsRequest != null)
                {
                    _log.Info($"ResetPurchaseAuthSettings loaded from legacy storage.");
                    
                    androidUser.PendingRequests ??= new PendingRequests();
                    androidUser.PendingRequests.ResetPurchaseAuthSettingsRequest =
                        legacyResetPurchaseAuthSettingsRequest;
                }
            }
        }

        using (Lock.On(_androidUsersState.SyncRoot))
        {
            // SplitControl gives the scope control of AndroidUsers[token], seeded with
            // androidUser. When control is returned, OnInternalStateReturn gets the token as its
            // context.
            var scope = _androidUserScopeFactory.Create(accountScope,
                    _androidUsersState.SplitControl(x => x.AndroidUsers[token], androidUser,
                        OnInternalStateReturn, token),
                    userCreator);

            Adopt(scope);

            // TryAdd leaves an existing entry for the token in place.
            _androidUserScopes.TryAdd(token, scope);
            return scope.AsScopedController;
        }
    }

    private async Task StopEmulatorAndRemoveUserDataAsync()
    {
        // Runs only while the emulator controller is active, and passes ResetUserData as the
        // stopping reason.
        await WhenActive(_emulatorModule.Controller).AsyncReturn(
            (emulatorController, _) => emulatorController.StopEmulatorAsync(
                Stopping.Types.StoppingReason.ResetUserData));
    }

    private void OnInternalStateReturn(object splitContextAsToken, object unusedReturnContext)
    {
        using var syncLock = Lock.On(_androidUsersState.SyncRoot);

        // The split context is the token given to SplitControl in CreateAndroidUserImpl, so the
        // cast recovers the map key.
        _androidUserScopes.TryRemove((AndroidUserToken)splitContextAsToken, out _);
    }

    private async Task RunCleanUpTaskAsync()
    {
        // Changes are checked at most once a second, and only the latest state is handled each
        // time.
        var checkingForChangesInterval = TimeSpan.FromSeconds(1);
        _cleanUpTaskStateObservable = CreateCleanUpTaskState();

        await foreach (var (_, state) in _cleanUpTaskStateObservable
                           .LatestChangesOfAsync(x => x, ModuleShutdownToken,
                               checkingInterval: checkingForChangesInterval))
        {
            LogCleanUpTaskState(state);

            // The clean-up loop compares the service's user serial numbers with the emulator's.
            // The system user (serial number 0) never counts as an extra user on the emulator
            // here; on the service it counts while an account uses it, and once none does it is
            // marked for removal below.
            var noUsersOnService = state.UserSerialNumbersOnService.Any() is false;
            var thereAreUsersOnEmulatorNotOnService =
                state.UserSerialNumbersAndIdsOnEmulator.Any(x => x.Key != 0);
            var shouldResetSystemUser =
                state.SystemUserReusability == SystemUserReusability.NotSet;

            // Example: the service has no users and the emulator reports {0, 12}; serial 12
            // counts, so the emulator is stopped. If the emulator reports only {0} and reusability
            // is NotSet, nothing is stopped. Stopping sets NotSet, so the next CreateAndroidUser
            // takes the system user token.
            if (noUsersOnService && (thereAreUsersOnEmulatorNotOnService
                                     || !shouldResetSystemUser))
            {
                _log.Info($"There are no more Android users.",
                    $"Stopping the emulator and cleaning up user data.");
                await StopEmulatorAndRemoveUserDataAsync();
                SetSystemUserReusability(SystemUserReusability.NotSet);

                continue;
            }

            // Removal is skipped while any user on the service still has no UserId, which the
            // state builder treats as user creation in progress.
            if (!state.IsUserCreationInProgress)
            {
                // Example: service serials {0, 12} and emulator {0:0, 12:10, 13:11} give {13}.
                // Serial 0 shows up here only when the service has no system user.
                var userSerialNumbersToRemoveFromEmulator = state.UserSerialNumbersAndIdsOnEmulator
                    .Keys
                    .Except(state.UserSerialNumbersOnService)
                    .ToHashSet();

                _log.Info($"Serial numbers of users marked for removal: ",
                    $"[{string.Join(", ", userSerialNumbersToRemoveFromEmulator)}]");

                await WhenActive(_emulatorModule.Controller).AsyncCall(
                    async (emulatorController, _) =>
                    {
                        // Removals and clearing happen only while the emulator-ready scope is
                        // active. Otherwise this pass does nothing and a later state change
                        // retries.
                        if (emulatorController.GetEmulatorReadyScope().IsActive)
                        {
                            foreach (var serialNumber in userSerialNumbersToRemoveFromEmulator)
                            {
                                // The serial number is cast to int and used as the key that finds
                                // the emulator's user id for removal.
                                var userId = (int)serialNumber;

                                if (userId != 0)
                                {
                                    var userIdAsRemovalId =
                                        state.UserSerialNumbersAndIdsOnEmulator[userId];
                                    await RemoveAndroidUserFromEmulatorAsync(userIdAsRemovalId,
                                        emulatorController);
                                }
                                else if (state.SystemUserReusability ==
                                         SystemUserReusability.NotEmpty)
                                {
                                    SetSystemUserReusability(
                                        SystemUserReusability.NotEmptyAndMarkedForRemoval);
                                }
                            }

                            await ClearSystemUserIfNeededAsync(emulatorController);
                        }
                    });
            }
        }
    }

    /// <summary>
    /// Converts Android Users state to serializable object that we can persist for recovery.
    /// </summary>
    /// <returns>Persistent state for crash recovery</returns>
    internal static PersistedAndroidUsersState ToPersistent(AndroidUsersState state,
        SystemUserReusability currentSystemUserReusability)
    {
        // Copies the fields needed to recreate a user. The running state is not copied, and the
        // map keys stay the tokens.
        return new PersistedAndroidUsersState
        {
            SystemUserReusability = currentSystemUserReusability,
            AndroidUsers =
            {
                state.AndroidUsers.MapValues(androidUser =>
                    new PersistedAndroidUsersState.Types.PersistedAndroidUser
                    {
                        // Values that are need for persistent state:
                        Email = androidUser.Email,
                        AndroidUserToken = androidUser.AndroidUserToken,
                        UserId = androidUser.UserId,
                        DeviceId = androidUser.DeviceId,
                        BattlestarConsistencyToken = androidUser.BattlestarConsistencyToken,
                        UserSerialNumber = androidUser.UserSerialNumber,
                        IsSignedIn = androidUser.IsSignedIn,
                        PendingRequests = androidUser.PendingRequests
                    })
            }
        };
    }

    private async Task RemoveAndroidUserFromEmulatorAsync(int userId,
        IEmulatorController emulatorController)
    {
        // Waits for the emulator-ready scope and takes its Android user requests controller.
        var userRemovalRequestsController = await WhenActive(
                emulatorController.GetEmulatorReadyScope())
            .BlockingReturn(s => s.GetAndroidUserRequestsController());

        // The removal runs only while that controller is active, and gets its cancellation token.
        await WhenActive(userRemovalRequestsController).AsyncCall((androidUserRequestsController, ct) =>
            _androidUserRemover.RemoveAndroidUserAsync(userId, androidUserRequestsController, ct));
    }

    private IAsyncObservable<CleanUpTaskState> CreateCleanUpTaskState()
    {
        // Recomputed whenever the emulator state, the users state or system-user reusability
        // changes.
        return _emulatorModule.ObservableEmulatorState.Combine(_androidUsersState,
            _systemUserReusabilityObservable,
            (emulatorState, androidUsersState, systemUserReusabilityState) =>
            {
                // A set, so users with the same serial number collapse. Users without a serial
                // number yet contribute its default value.
                var existingUserSerialNumbersOnService = new HashSet<long>(androidUsersState
                    .AndroidUsers
                    .Select(x => x.Value.UserSerialNumber));

                // If the emulator reports no Android users, the result is an empty map, which
                // means nothing is on the emulator. ToDictionary throws if two emulator users
                // report the same serial number.
                var userSerialNumbersAndIdsOnEmulator = emulatorState.PcsState?.AndroidUsers
                                                            ?.AndroidUsers_
                                                            .ToDictionary(x => x.UserSerialNumber,
                                                                x => x.UserId.Id)
                                                        ?? new Dictionary<long, int>();

                // IsUserCreationInProgress is true when any user on the service still has a null
                // UserId.
                return new CleanUpTaskState(existingUserSerialNumbersOnService,
                    userSerialNumbersAndIdsOnEmulator, systemUserReusabilityState,
                    emulatorState.IsRunning(),
                    androidUsersState.AndroidUsers.Any(x => x.Value.UserId == null));
            });
    }

    /// <summary>
    /// Logs the whole clean-up state on each pass, one line per field.
    /// </summary>
    private static void LogCleanUpTaskState(CleanUpTaskState state)
    {
        _log.Info($"CleanUpTaskState update:\n",
            $"\tUsers on Service (SN): [{string.Join(", ", state.UserSerialNumbersOnService)}]\n",
            $"\tUsers on Emulator (SN): ",
            $"[{string.Join(", ", state.UserSerialNumbersAndIdsOnEmulator.Keys)}]\n",
            $"\tReusability: {state.SystemUserReusability}\n",
            $"\tIs emulator running: {state.IsEmulatorRunning}\n",
            $"\tIs user creation in progress: {state.IsUserCreationInProgress}");
    }

    /// <summary>
    /// Pairs the users state with reusability so that UpdatePersistedStateAsync can take both from
    /// one combined observable.
    /// </summary>
    private record PersistedAndReusabilityState(
        AndroidUsersState AndroidUsersState,
        SystemUserReusability SystemUserReusability);
}

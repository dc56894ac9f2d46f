/*
 * Keeps the user's settings in one observable state object and applies change requests to it.
 * Read-only properties read the current state on each call, and ObservableSettingsState lets
 * subscribers watch that same object. When a data store is given, the Controller scope is offered
 * only after the stored settings have been committed to the cache, so no controller user sees the
 * empty initial state. ManageStateCacheWhileActiveAsync is started only once Controller is active
 * and only when both the accounts module and the persister are present. The test factory passes
 * nulls, so its instances never load and never run that task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.ScopeHost;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Play.Games.DataStore;
using Google.Play.Games.Observables;
using Google.Play.Games.Logging;
using JetBrains.Annotations;

namespace Google.Hpe.Service.UserSettings
{
    public partial class UserSettingsModule : Module<BssStages.Runnable>, IUserSettingsModule, IUserSettingsController
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        /// <summary>
        /// Null in instances from CreateForTesting; the constructor checks it before scheduling the
        /// load step.
        /// </summary>
        private readonly IDataStore _dataStore;
        /// <summary>
        /// Null in instances from CreateForTesting; it is one of the two dependencies that must be
        /// present before the state-management task is started.
        /// </summary>
        private readonly IAccountsModule _accountsModule;
        private readonly IStatePersister _statePersister;
        /// <summary>
        /// The single source of truth for settings. Every getter reads it, and every change goes
        /// through its Commit or Mutate.
        /// </summary>
        private readonly MutableProtoObservable<UserSettingsState> _stateCache;

        /// <summary>
        /// The production path: each dependency is checked with Require.NotNull, and the cache
        /// starts as an empty UserSettingsState, which the data store load later replaces.
        /// </summary>
        public UserSettingsModule(
            [NotNull] IDataStore dataStore,
            [NotNull] IAccountsModule accountsModule,
            [NotNull] IStatePersister statePersister)
            : this(
                Require.NotNull(dataStore),
                Require.NotNull(accountsModule),
                Require.NotNull(statePersister),
                new MutableProtoObservable<UserSettingsState>(new UserSettingsState())
            )
        {
        }

        /// <summary>
        /// The "ObservableSettingsState" via the "Controller" will start with
        /// <paramref name="initialUserSettingsState" /> and allows changes through "ProcessChangeUserSettingsRequest".
        /// </summary>
        /// <remarks>
        /// Do not use this method in production code (apart from test stubs!).
        /// The only supported way to read and write UserSettings in production is via the respective endpoints!
        /// </remarks>
        public static UserSettingsModule CreateForTesting(
            [CanBeNull] UserSettingsState initialUserSettingsState = null)
        {
            // Named arguments let the nulls pass to the private constructor, which skips the load
            // and the management task. A null initial state falls back to
            // UserSettingsState.CreateDefault() rather than an empty message.
            return new UserSettingsModule(
                dataStore: null,
                accountsModule: null,
                statePersister: null,
                new MutableProtoObservable<UserSettingsState>(initialUserSettingsState ?? UserSettingsState.CreateDefault(), null, true)
            );
        }

        /// <summary>
        /// Shared by both creation paths. It wires the scoped lifecycle from whichever dependencies
        /// are non-null.
        /// </summary>
        private UserSettingsModule(
            [CanBeNull] IDataStore dataStore,
            [CanBeNull] IAccountsModule accountsModule,
            [CanBeNull] IStatePersister statePersister,
            [NotNull] MutableProtoObservable<UserSettingsState> stateCache)
            : base()
        {
            _dataStore = dataStore;
            _accountsModule = accountsModule;
            _statePersister = statePersister;
            _stateCache = stateCache;

            if (_dataStore != null)
            {
                // After(...) delays providing the controller until the load task finishes, so the
                // first reader of Controller sees persisted values.
                Controller = WhenActive().After(LoadUserSettingsFromDataStoreAsync).JustProvide<IUserSettingsController>(this);
            }
            else
            {
                // With no data store, the controller is offered at once over whatever initial
                // state the cache was built with.
                Controller = WhenActive().JustProvide<IUserSettingsController>(this);
            }

            if (_accountsModule != null && _statePersister != null)
            {
                // The call is tied to Controller being active, so it starts only after the initial
                // load (when there is one) has been committed.
                WhenActive(Controller).AsyncCall(ManageStateCacheWhileActiveAsync);
            }
        }

        private Task LoadUserSettingsFromDataStoreAsync(CancellationToken ct)
        {
            // The synchronous data store read runs on the thread pool. The token can only stop the
            // work from starting and does not interrupt a read already running.
            return Task.Run(() => { _stateCache.Commit(_dataStore.LoadUserSettingsState(), default, true); }, ct);
        }

        private async Task ObserveEmailChangesToDeleteUserSettingsAsync(CancellationToken ct)
        {
            // AllChangesOfAsync projects the accounts state to "has at least one account" and
            // yields the previous and current values as a pair.
            await foreach (var (hadAccounts, hasAccounts) in _accountsModule.AccountsState.AllChangesOfAsync(state => state.Accounts.Count > 0, ct))
            {
                // The reset fires only on the transition from some accounts to none. For example,
                // going from 1 account to 0 yields (true, false) and resets, while going from 0 to
                // 0 or from 0 to 1 does not.
                if (!hasAccounts && hadAccounts)
                {
                    // The state is rebuilt from defaults, but BattlestarAutoUpdateEnabled is
                    // copied from the current state so that this one setting survives the removal
                    // of the last account.
                    var newUserSettingsState = new UserSettingsState(UserSettingsState.CreateDefault())
                    {
                        BattlestarAutoUpdateEnabled = _stateCache.GetCurrentState().BattlestarAutoUpdateEnabled
                    };
                    _log.Info($"Last account removed, resetting state: {newUserSettingsState}");
                    _stateCache.Commit(newUserSettingsState, default, false);
                }
            }
        }

        /// <summary>
        /// Subscribers get the live cache itself, so every Commit and Mutate above reaches them.
        /// </summary>
        public IAsyncObservable<UserSettingsState> ObservableSettingsState => _stateCache;

        public Scoped<IUserSettingsController> Controller { get; }

        #region Methods from IUserSettingsModule

        /// <summary>
        /// These getters read the cache at each access. Two reads of different properties can see
        /// different states if a change lands in between.
        /// </summary>
        public bool GameAutoUpdateEnabled => _stateCache.GetCurrentState().GameAutoUpdateEnabled;

        public bool HasGameSessionLaunchedSuccessfully => _stateCache.GetCurrentState().HasGameSessionLaunchedSuccessfully;

        /// <summary>
        /// Returns the list held by the current state object, not a copy made here.
        /// </summary>
        public IList<GameSetting> GameSettings => _stateCache.GetCurrentState().GameSettings;
        
        public GameSettingInfo GameSettingInfo => _stateCache.GetCurrentState().GameSettingInfo;

        public DesktopShortcutPreference DesktopShortcutPreference => _stateCache.GetCurrentState().DesktopShortcutPreference;

        /// <summary>
        /// The lookup by package name is done by the state's own GetGameSetting.
        /// </summary>
        public GameSetting GetGameSetting(string packageName)
        {
            return _stateCache.GetCurrentState().GetGameSetting(packageName);
        }

        public bool BattlestarAutoUpdateEnabled => _stateCache.GetCurrentState().BattlestarAutoUpdateEnabled;

        public bool UsageDiagnosticsReportingEnabled => _stateCache.GetCurrentState().UsageDiagnosticsReportingEnabled;

        #endregion

        #region Methods from IUserSettingsController

        public void ProcessChangeUserSettingsRequest(ChangeUserSettingsRequest request)
        {
            // All entries of one request are applied inside a single Mutate callback, so they
            // arrive as one change rather than one per entry.
            _stateCache.Mutate(state =>
            {
                // Entries are applied in order, and a later entry for the same field wins. For
                // example, GameAutoUpdateEnabled true followed by false leaves it false.
                foreach (var userSetting in request.UserSettings)
                {
                    switch (userSetting.SettingCase)
                    {
                        case ChangeUserSettingsRequest.Types.UserSetting.SettingOneofCase.UsageDiagnosticsReportingEnabled:
                            state.UsageDiagnosticsReportingEnabled = userSetting.UsageDiagnosticsReportingEnabled;
                            break;
                        case ChangeUserSettingsRequest.Types.UserSetting.SettingOneofCase.GameAutoUpdateEnabled:
                            state.GameAutoUpdateEnabled = userSetting.GameAutoUpdateEnabled;
                            break;
                        case ChangeUserSettingsRequest.Types.UserSetting.SettingOneofCase.GameSetting:
                            // Removal applies only when GameSetting is present and its Remove flag
                            // is true. Entries are matched on package name alone, and nothing
                            // happens if GameSettingInfo has never been created.
                            if (userSetting.GameSetting?.Remove ?? false)
                            {
                                if (state.GameSettingInfo != null)
                                {
                                    foreach (var setting in state.GameSettingInfo.GameSettings)
                                    {
                                        if (setting.PackageName == userSetting.GameSetting.PackageName)
                                        {
                                            state.GameSettingInfo.GameSettings.Remove(setting);
                                        }
                                    }
                                }
                            }
                            else if (!string.IsNullOrEmpty(userSetting.GameSetting.PackageName))
                            {
                                // GameSettingInfo is created on first use so that both the lookup
                                // and the add below have a list to work on. Only the first entry
                                // with a matching package name is updated.
                                var existingSetting = (state.GameSettingInfo ??= new GameSettingInfo())
                                    .GameSettings.FirstOrDefault(setting => setting.PackageName == userSetting.GameSetting.PackageName);
                                // This is a field-by-field merge: a field is copied only when the
                                // request marks it as set. Message fields must be non-null,
                                // optional scalars must report Has*, and enums must not be
                                // Invalid. A request that sets only WindowMode therefore changes
                                // nothing else.
                                if (existingSetting != null)
                                {
                                    if (userSetting.GameSetting.HasInputMap)
                                    {
                                        _log.Info($"Change InputMap for GameSetting {userSetting}.");
                                        existingSetting.InputMap = userSetting.GameSetting.InputMap;
                                    }
                                    if (userSetting.GameSetting.HasProvidedInputMap)
                                    {
                                        _log.Info($"Change ProvidedInputMap for GameSetting {userSetting}.");
                                        existingSetting.ProvidedInputMap = userSetting.GameSetting.ProvidedInputMap;
                                    }
                                    if (userSetting.GameSetting.HasSpeedBumpDisabled)
                                    {
                                        _log.Info($"Change SpeedBumpDisabled for GameSetting {userSetting}.");
                                        existingSetting.SpeedBumpDisabled = userSetting.GameSetting.SpeedBumpDisabled;
                                    }
                                    if (userSetting.GameSetting.ResolutionSetting != null)
                                    {
                                        _log.Info($"Change ResolutionSetting for GameSetting {userSetting}.");
                                        existingSetting.ResolutionSetting = userSetting.GameSetting.ResolutionSetting;
                                    }
                                    if (userSetting.GameSetting.VolumeSetting != null)
                                    {
                                        _log.Info($"Change VolumeSetting for package ",
                                            $"{userSetting.GameSetting.PackageName}.");
                                        existingSetting.VolumeSetting = userSetting.GameSetting.VolumeSetting;
                                    }
                                    if (userSetting.GameSetting.WindowMode != GameSetting.Types.WindowMode.Invalid)
                                    {
                                        _log.Info($"Change WindowMode for package {existingSetting}.");
                                        existingSetting.WindowMode = userSetting.GameSetting.WindowMode;
                                    }
                                    if (userSetting.GameSetting.VmWindowMode != GameSetting.Types.WindowMode.Invalid)
                                    {
                                        _log.Info($"Change VmWindowMode for package {existingSetting}");
                                        existingSetting.VmWindowMode = userSetting.GameSetting.VmWindowMode;
                                    }
                                    if (userSetting.GameSetting.ControlHintCanvasSetting != null)
                                    {
                                        _log.Info($"Change ControlHintCanvasSetting for GameSetting {userSetting}");
                                        existingSetting.ControlHintCanvasSetting =
                                            userSetting.GameSetting.ControlHintCanvasSetting;
                                    }
                                    if (userSetting.GameSetting.HasMonitorHandle)
                                    {
                                        _log.Info($"Change MonitorHandle for GameSetting {userSetting}");
                                        existingSetting.MonitorHandle =
                                            userSetting.GameSetting.MonitorHandle;
                                    }
                                    if (userSetting.GameSetting.FpsCapSetting != null)
                                    {
                                        _log.Info($"Change Fps Cap for GameSetting {userSetting}");
                                        existingSetting.FpsCapSetting = userSetting.GameSetting.FpsCapSetting;
                                    }
                                    if (userSetting.GameSetting.SidebarVisibility != GameSetting.Types.SidebarVisibility.Invalid)
                                    {
                                        _log.Info($"Change SidebarVisibility for GameSetting {userSetting}.");
                                        existingSetting.SidebarVisibility = userSetting.GameSetting.SidebarVisibility;
                                    }
                                    if (userSetting.GameSetting.SharpeningFilterSetting != null)
                                    {
                                        _log.Info($"Change SharpeningFilterSetting for GameSetting {userSetting}");
                                        existingSetting.SharpeningFilterSetting = userSetting.GameSetting.SharpeningFilterSetting;
                                    }
                                    // An empty list here leaves the existing rejected IDs in
                                    // place; this branch cannot clear them. The
                                    // ControlsLevelupResetDone step below can.
                                    if (userSetting.GameSetting.RejectedInputMapIds.Count > 0)
                                    {
                                        _log.Info($"Change RejectedInputMapIds for GameSetting.");
                                        existingSetting.RejectedInputMapIds.Clear();
                                        existingSetting.RejectedInputMapIds.AddRange(userSetting.GameSetting.RejectedInputMapIds);
                                    }
                                    if (userSetting.GameSetting.HasLastUserCustomInputMap)
                                    {
                                        _log.Info($"Change LastUserCustomInputMap for GameSetting.");
                                        existingSetting.LastUserCustomInputMap = userSetting.GameSetting.LastUserCustomInputMap;
                                    }
                                    if (userSetting.GameSetting.HasUnsupportedCameraDialogShown)
                                    {
                                        _log.Info($"Change UnsupportedCameraDialogShown for ",
                                            $"{userSetting.GameSetting.PackageName}");
                                        existingSetting.UnsupportedCameraDialogShown = userSetting.GameSetting.UnsupportedCameraDialogShown;
                                    }
                                    if (userSetting.GameSetting.UserEducationCounters != null)
                                    {
                                        _log.Info($"Change UserEducationCounters for GameSetting {userSetting}.");
                                        existingSetting.UserEducationCounters =
                                            userSetting.GameSetting.UserEducationCounters;
                                    }
                                    if (userSetting.GameSetting.HasControlsLevelupResetDone)
                                    {
                                        _log.Info($"Change ControlsLevelupResetDone for {existingSetting.PackageName}");
                                        existingSetting.ControlsLevelupResetDone =
                                            userSetting.GameSetting.ControlsLevelupResetDone;
                                        // This runs after the copies above, so a request that sets
                                        // InputMap or RejectedInputMapIds together with
                                        // ControlsLevelupResetDone = true ends with those values
                                        // cleared.
                                        if (userSetting.GameSetting.ControlsLevelupResetDone)
                                        {
                                            existingSetting.ClearInputMap();
                                            existingSetting.ClearProvidedInputMap();
                                            existingSetting.ClearLastUserCustomInputMap();
                                            existingSetting.RejectedInputMapIds.Clear();
                                        }
                                    }
                                }
                                else
                                {
                                    // For a package that is not yet stored, the request's
                                    // GameSetting message is added as-is, with all of its fields.
                                    state.GameSettingInfo.GameSettings.Add(userSetting.GameSetting);
                                }
                            }
                            else
                            {
                                // Reached when GameSetting is present with an empty package name
                                // and no Remove flag. The entry is only logged, and the state is
                                // left unchanged.
                                _log.Info($"GameSetting {userSetting} missing package name or remove");
                            }
                            break;
                        case ChangeUserSettingsRequest.Types.UserSetting.SettingOneofCase.BattlestarAutoUpdateEnabled:
                            state.BattlestarAutoUpdateEnabled = userSetting.BattlestarAutoUpdateEnabled;
                            break;
                        case ChangeUserSettingsRequest.Types.UserSetting.SettingOneofCase.DesktopShortcutPreference:
                            state.DesktopShortcutPreference = userSetting.DesktopShortcutPreference;
                            break;
                        case ChangeUserSettingsRequest.Types.UserSetting.SettingOneofCase.CursorType:
                            state.CursorType = userSetting.CursorType;
                            break;
                        case ChangeUserSettingsRequest.Types.UserSetting.SettingOneofCase.HasGameSessionLaunchedSuccessfully:
                            state.HasGameSessionLaunchedSuccessfully = userSetting.HasGameSessionLaunchedSuccessfully;
                            break;
                        // An unrecognised case is logged as an error and skipped, and the
                        // remaining entries of the request are still applied.
                        default:
                            _log.Error($"unhandled UserSetting case { userSetting.SettingCase }");
                            break;
                    }
                }

                return true;
            });
        }

        #endregion
    }
}

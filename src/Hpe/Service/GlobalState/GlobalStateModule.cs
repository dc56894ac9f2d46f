/*
 * Gathers system-wide state from several modules and pushes it into the recorder state as partial
 * GlobalState merges. The constructor sets up one callback that receives the recorder state and
 * the phenotype flags controller. The callback stores both in fields, subscribes to the
 * graphics-API event, starts three observation loops and waits on them together. The loops and
 * GetLiveGameState read those two fields, so the fields must be set before the loops start. The
 * graphics-API handler is a separate path that maps hardware-assessor enums to metric enums and
 * hands them to the phenotype controller.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.AppSession;
using Google.Hpe.Service.Emulator;
using Google.Hpe.Service.SystemCompatibility;
using Google.Hpe.Service.SystemSettings;
using Google.Hpe.Service.UserSettings;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.AndroidUsers.API;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Service.Recorder.API;
using Google.Hpe.Service.Accounts;
using HardwareAssessor = Google.Play.Games.HardwareAssessor;
using Metrics = Google.Play.Games.Metrics;

namespace Google.Hpe.Service.GlobalState
{
    /// <summary>
    /// Provides access to global state objects that apply to the system as a whole rather
    /// than a specific user or application.
    /// </summary>
    public sealed class GlobalStateModule
        : Module<Visible>, IGlobalStateModuleTestInterface, IGlobalStateModule
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly IStateObservable<AppSessionModuleState> _appSessionModuleState;
        private readonly IAsyncObservable<AccountsState> _accountsState;
        private readonly IStateObservable<AndroidUsersState> _androidUsersState;
        private readonly IAsyncObservable<EmulatorState> _emulatorState;
        private readonly ISystemSettingsModule _systemSettingsModule;
        private readonly IPhenotypeModule _phenotypeModule;
        private readonly ISystemCompatibilityModule _systemCompatibilityModule;
        private readonly IHypervisorModule _hypervisorModule;
        private readonly IAsyncObservable<UserSettingsState> _userSettingsState;
        /// <summary>
        /// Scope returned by the WhenActive callback setup; the test interface waits for its
        /// activation before awaiting _registerObserversTask.
        /// </summary>
        private readonly Scope _observationScope;

        /// <summary>
        /// Both are null until the WhenActive callback assigns them, and every observation loop
        /// dereferences them.
        /// </summary>
        private IRecorderState _recorderState;
        private IPhenotypeFlagsController _phenotypeFlagsController;
        /// <summary>
        /// Completes once the three observation tasks have been created, not when they finish; the
        /// test interface uses it to know observers are registered.
        /// </summary>
        private Task _registerObserversTask;

        /// <summary>
        /// Assigned only when ObserveAppSessionAndUserSettingsStatesAsync runs, so
        /// WaitUntilIdleAsync needs observation to have started first.
        /// </summary>
        private IAsyncObservable<LiveGamesState> _liveGamesStateObservable;

        public GlobalStateModule(IAppSessionModule appSessionModule, IAccountsModule accountsModule,
            IAndroidUsersModule androidUsersModule, IRecorderModule recorderModule,
            IEmulatorModule emulatorModule,
            ISystemSettingsModule systemSettingsModule,
            IPhenotypeModule phenotypeModule, ISystemCompatibilityModule systemCompatibilityModule,
            IHypervisorModule hypervisorModule, IUserSettingsModule userSettingsModule)
        {
            // Only RecorderState is read from this module, and only in the WhenActive call below,
            // so it is checked here rather than stored.
            Require.NotNull(recorderModule);

            _appSessionModuleState =
                Require.NotNull(appSessionModule).ObservableAppSessionModuleState;
            _androidUsersState = Require.NotNull(androidUsersModule).ObservableAndroidUsersState;
            _accountsState = Require.NotNull(accountsModule).AccountsState;
            _emulatorState = Require.NotNull(emulatorModule).ObservableEmulatorState;
            _systemSettingsModule = Require.NotNull(systemSettingsModule);
            _phenotypeModule = Require.NotNull(phenotypeModule);
            _systemCompatibilityModule = Require.NotNull(systemCompatibilityModule);
            _hypervisorModule = Require.NotNull(hypervisorModule);
            _userSettingsState = Require.NotNull(userSettingsModule).ObservableSettingsState;

            _observationScope = WhenActive(recorderModule.RecorderState,
                _phenotypeModule.FlagsController).AsyncCall(
                async (r, p, ct) =>
                {
                    _recorderState = r;
                    _phenotypeFlagsController = p;
                    // Subscribed inside the callback so the handler is attached only while the
                    // observation loops are running.
                    _systemSettingsModule.GraphicsApiTypeDetermined +=
                        OnGraphicsApiTypeDetermined;
                    try
                    {
                        // Task.Run returns the array of loop tasks once each async method has
                        // reached its first await; awaiting it yields the array, which is then
                        // awaited until all complete or one faults.
                        var registerObserversTask = Task.Run(() => new[] {
                            ObserveEmulatorStateAsync(ct),
                            ObserveAccountsStateAsync(ct),
                            ObserveAppSessionAndUserSettingsStatesAsync(ct)} ,ct);
                        _registerObserversTask = registerObserversTask;
                        await Tasks.WhenAllCompletedOrAnyFaulted(await registerObserversTask);
                    }
                    finally
                    {
                        // In finally so the handler is detached whether the loops finish, are
                        // cancelled or fault.
                        _systemSettingsModule.GraphicsApiTypeDetermined -=
                            OnGraphicsApiTypeDetermined;
                    }
                });
        }

        private void OnGraphicsApiTypeDetermined(object sender, GraphicsApiType graphicsApiType)
        {
            WhenActive(_phenotypeModule.Controller, _hypervisorModule.Controller)
                .BlockingCall((phenotypeController, hypervisorController) =>
                {
                    // Any hypervisor value outside the four mapped ones throws, and the phenotype
                    // update below is then skipped.
                    var hypervisorType = hypervisorController.EnabledHypervisorType switch
                    {
                        HardwareAssessor.HypervisorType.Qhvc => Metrics.HypervisorType.Qhvc,
                        HardwareAssessor.HypervisorType.Ah => Metrics.HypervisorType.Ah,
                        HardwareAssessor.HypervisorType.CoboraMultiGpu => Metrics.HypervisorType.CoboraMultiGpu,
                        HardwareAssessor.HypervisorType.Hyperv => Metrics.HypervisorType.Hyperv,
                        _ => throw new ArgumentOutOfRangeException(nameof(HardwareAssessor.HypervisorType)),
                    };
                    // Same mapping pattern: five assessor tiers map one-to-one to metric tiers,
                    // and any other value throws.
                    var machineTier = _systemCompatibilityModule.AssessedMachineTier switch
                    {
                        HardwareAssessor.Tier.Low => MachineTier.Low,
                        HardwareAssessor.Tier.Medium => MachineTier.Medium,
                        HardwareAssessor.Tier.MediumHigh => MachineTier.MediumHigh,
                        HardwareAssessor.Tier.High => MachineTier.High,
                        HardwareAssessor.Tier.Optimal => MachineTier.Optimal,
                        _ => throw new ArgumentOutOfRangeException(nameof(MachineTier)),
                    };
                    // The graphics API comes from the event, the hypervisor type from the
                    // hypervisor controller, and the tier from the compatibility module.
                    phenotypeController.UpdateApplicationProperties(graphicsApiType, hypervisorType,
                        machineTier);
                });
        }

        /// <summary>
        /// Waits for the scope to activate and then for the observer tasks to be created, not for
        /// the loops to end.
        /// </summary>
        async Task IGlobalStateModuleTestInterface.WaitUntilObservationStartedAsync()
        {
            await _observationScope.WaitForActivationAsync();
            await _registerObserversTask;
        }

        async Task IGlobalStateModuleTestInterface.WaitUntilIdleAsync()
        {
            bool gsmIdle;
            bool recorderIdle;
            // Repeats until one pass gets false from both the live-games observable and the
            // recorder state; a true from either starts another pass.
            do
            {
                gsmIdle = await _liveGamesStateObservable.ForTests.WaitUntilIdleAsync();
                recorderIdle = await (_recorderState as IRecorderStateTestInterface).WaitUntilIdleAsync();
            } while (gsmIdle || recorderIdle);
        }

        /// <summary>
        /// Observes changes in the AppSessionModuleState and UserSettingsState and updates the LiveGameState in the GlobalState.
        /// </summary>
        private async Task ObserveAppSessionAndUserSettingsStatesAsync(CancellationToken ct)
        {
            // Recomputes the live games whenever either the app-session state or the user-settings
            // state changes.
            _liveGamesStateObservable = _appSessionModuleState.Combine(_userSettingsState,
                                (AppSessionModuleState appSessionModuleState, UserSettingsState userSettingsState)
                                => GetLiveGameState(appSessionModuleState, userSettingsState));

            // The identity selector makes each yielded item the whole LiveGamesState.
            await foreach (var liveGamesState in _liveGamesStateObservable
                .LatestChangesOfAsync(lgs => lgs, ct))
            {
                // Only the LiveGamesState field is set, so this merge leaves other global fields
                // such as refresh rate and account count as they were.
                _recorderState.MergeGlobalState(new GlobalState { LiveGamesState = liveGamesState });
            }
        }

        private async Task ObserveEmulatorStateAsync(CancellationToken ct)
        {
            // The selector yields null when the emulator is not running, because Running is then
            // null.
            await foreach (var (_, emulatorRefreshRate) in _emulatorState
                .LatestChangesOfAsync(state => state.Running?.RefreshRate, ct))
            {
                // Null rates are skipped, so a stopped emulator leaves the last merged refresh
                // rate in place.
                if (emulatorRefreshRate is int refreshRate)
                {
                    _recorderState.MergeGlobalState(
                        new GlobalState { EmulatorRefreshRate = refreshRate });
                }
            }
        }

        private async Task ObserveAccountsStateAsync(CancellationToken ct)
        {
            // Counts onboarded accounts, e.g. three accounts with two onboarded yields 2.
            await foreach (var onboardedAccounts in _accountsState
                .LatestChangesOfAsync(state => state.Accounts.Values
                    .Count(account => account.IsOnboarded), ct))
            {
                // A count of 0 or 1 takes the else branch; the count is merged in every case.
                if (onboardedAccounts > 1)
                {
                    _log.Info($"Multiple accounts onboarded on this device: {onboardedAccounts} accounts.");
                }
                else
                {
                    _log.Info($"No multiple accounts found.");
                }
                _recorderState.MergeGlobalState(new GlobalState
                {
                    OnboardedAccounts = onboardedAccounts
                });
            }
        }

        /// <summary>
        /// Builds the list of running games from a session snapshot; Android users are read from
        /// their current state rather than observed, so a change in users alone does not trigger a
        /// rebuild.
        /// </summary>
        private LiveGamesState GetLiveGameState(AppSessionModuleState appSessionModuleState, UserSettingsState userSettingsState)
        {
            _log.Debug($"processing {appSessionModuleState} and {userSettingsState}");
            return new LiveGamesState
            {
                LiveGames =
                {
                    appSessionModuleState.AppSessions()
                        .Where(s => s.IsRunning())
                        .Select(s =>
                        {
                            var liveGame = new LiveGame { GameSessionId = s.SessionId, PackageName = s.PackageName };
                            // When the flag is off, MaximumFpsSetting is left unset.
                            if (_phenotypeFlagsController.Flags.DynamicFpsCapFeature.EnableOverlayFpsCapSetting)
                            {
                                // Falls back to 0 when the package has no game setting or no FPS
                                // cap.
                                liveGame.MaximumFpsSetting = userSettingsState.GetGameSetting(s.PackageName)?.FpsCapSetting?.FpsCap ?? 0;
                            }

                            // An unknown user token leaves the Android user ID field untouched.
                            if (_androidUsersState.GetCurrentState().AndroidUsers.TryGetValue(s.AndroidUserToken, out var androidUser))
                            {
                                // A known user with a null UserId has the field cleared explicitly
                                // instead of being left unset.
                                if (androidUser.UserId == null)
                                {
                                    liveGame.ClearAndroidUserId();
                                }
                                else
                                {
                                    liveGame.AndroidUserId = androidUser.UserId.Id;
                                }
                            }

                            return liveGame;
                        })
                },
                IsMultiWindowEnabled = appSessionModuleState.IsMultiWindowEnabled,
            };
        }
    }
}

/*
 * Coordinates self-updates by running Omaha check, update and auto-update commands and mirroring
 * their progress into one observable SelfUpdateState, whose lock also guards the idle-check timer.
 * Once the scope is active, three monitors run side by side. One follows the app session to decide
 * when an hourly idle update check may run. One pushes changes to the auto-update user setting
 * into Omaha. One mirrors emulator installer stages into the same state. Every Omaha command first
 * claims the module by moving it from Idle to a busy state, and it returns the module to Idle when
 * it finishes. Update-available events are raised only when the staged or next version differs
 * from the last one announced.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.AppSession;
using Google.Hpe.Service.EmulatorInstaller;
using Google.Hpe.Service.EmulatorInstaller.StateMachineImpl;
using Google.Hpe.Service.Launch;
using Google.Hpe.Service.SelfUpdate;
using Google.Hpe.Service.UserSettings;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games;
using Google.Play.Games.DIUtils;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.OmahaInteg;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.OmahaUpdate;
using Google.Play.Games.Service.Phenotype;

namespace Google.Hpe.Service.SelfUpdate
{
    /// <summary>
    /// A controller for overseeing Battlestar Self Updates.
    /// </summary>
    /// <remarks>
    /// Upon activation, this class starts monitoring state changes in the auto-update user setting and in the emulator
    /// installer module.
    /// When performing an update, the controller will sync the omaha state into its own exposed state, while also keeping
    /// track of the user setting and emulator installer module.
    /// </remarks>
    internal sealed class SelfUpdateController : Scope, ISelfUpdateControllerTestInterface, ISelfUpdateController
    {
        private readonly IUserSettingsModule _userSettingsModule;
        private readonly IBattlestarEnvironment _battlestarEnvironment;
        private readonly IRecorderLogger _recorderLogger;
        private readonly IPhenotypeModule _phenotypeModule;
        private readonly IResolvable<IAppSessionModule> _appSessionModule;
        private readonly IResolvable<IEmulatorInstallerModule> _emulatorInstallerModuleResolvable;
        private readonly IOmahaUpdateService _omahaUpdateService;
        private readonly IIdleCheckTimer _idleUpdateCheckTimer;
        /// <summary>
        /// Non-null only in the interactive emulator-installer variant. It holds one idle-check
        /// pause from construction until the emulator installer finishes its first evaluation or
        /// the scope is invalidated.
        /// </summary>
        private readonly CancellationTokenSource _startupEimDeferralCts;
        /// <summary>
        /// Single source of truth for the exposed state; its SyncRoot also serialises every timer
        /// adjustment in this class.
        /// </summary>
        private readonly MutableProtoObservable<SelfUpdateState> _stateObservable;
        /// <summary>
        /// Stays null until the app session module resolves; while null, IsAppSessionInactive
        /// treats the session as inactive.
        /// </summary>
        private IAsyncObservable<AppSessionModuleState>? _observableAppSessionModuleState;
        /// <summary>
        /// Last state announced through UpdateAvailable, used to suppress repeat events for the
        /// same version pair; reset to null when nothing is available or events are off.
        /// </summary>
        private SelfUpdateState? _lastNotifiedUpdateAvailableState;
        private volatile bool _enableUpdateAvailableEvents = true;
        /// <summary>
        /// Number of outstanding pause tokens; idle checks may only be scheduled while it is zero.
        /// </summary>
        private AtomicInteger _activeCancelationPauseCount;
        /// <summary>
        /// Set by MonitorEimStateAsync after resolution; until then StartUpdate skips the emulator
        /// installer checks and goes straight to Omaha.
        /// </summary>
        private IEmulatorInstallerModule? _emulatorInstallerModule;
        /// <summary>
        /// Starts at MinValue so that the first scheduling computes a large negative delay, which
        /// is clamped to the minimum and makes the first idle check fire almost at once.
        /// </summary>
        private DateTime _lastIdleUpdateCheckTimeUtc = DateTime.MinValue;

        private static readonly Logger _log = Logger.ForEnclosingType();

        private static readonly TimeSpan _idleUpdateCheckInterval = TimeSpan.FromHours(1);
        /// <summary>
        /// Floor for the computed delay, so the timer is never given a zero or negative interval.
        /// </summary>
        private static readonly TimeSpan _minIdleUpdateCheckInterval = TimeSpan.FromMilliseconds(1);

        internal SelfUpdateController(
            IUserSettingsModule userSettingsModule,
            IBattlestarEnvironment battlestarEnvironment,
            IRecorderLogger recorderLogger,
            IPhenotypeModule phenotypeModule,
            LaunchArgs launchArgs,
            IResolvable<IEmulatorInstallerModule> emulatorInstallerModuleResolvable,
            IOmahaUpdateService omahaUpdateService,
            IResolvable<IAppSessionModule>? appSessionModule = null,
            IIdleCheckTimer? idleCheckTimer = null)
        {
            _userSettingsModule = Require.NotNull(userSettingsModule);
            _battlestarEnvironment = Require.NotNull(battlestarEnvironment);
            _recorderLogger = Require.NotNull(recorderLogger);
            _phenotypeModule = Require.NotNull(phenotypeModule);
            _emulatorInstallerModuleResolvable = Require.NotNull(emulatorInstallerModuleResolvable);
            _omahaUpdateService = Require.NotNull(omahaUpdateService);

            _appSessionModule = appSessionModule;
            // A caller-supplied timer replaces the default wrapper, and the Elapsed handler is
            // attached to whichever one is used.
            _idleUpdateCheckTimer = idleCheckTimer ?? new IdleCheckTimerWrapper();

            _idleUpdateCheckTimer.Elapsed += OnIdleUpdateCheckTimeUp;

            var initialState = new SelfUpdateState { ModuleState = ModuleState.Idle };
            // The initial state is filled from the environment's current AP value and staged
            // version before the observable exists, so the first published state already reflects
            // them.
            UpdateObservableStateFromOmahaKeys(initialState);
            _stateObservable = new MutableProtoObservable<SelfUpdateState>(initialState);

            // If EIM is supposed to be managing updates, we want to disable idle checks until at least the initial evaluation
            // has completed. This acts as a safety net removing the race condition between our startup check and EIM's
            if (_battlestarEnvironment.GetCurrentVariant() == InstallVariant.EmulatorInstaller && !launchArgs.IsBackground)
            {
                // The pause lasts until this source is cancelled, either by MonitorEimStateAsync
                // or in OnInvalidated.
                _startupEimDeferralCts = new CancellationTokenSource();
                PauseIdleUpdateChecks(_startupEimDeferralCts.Token);
            }
        }

        /// <summary>
        /// Determines whether idle background self-update checks should be enabled.
        /// </summary>
        /// <remarks>
        /// When set to false, this component skips checking for available updates
        /// and will not trigger <see cref="UpdateAvailable"/>, regardless of
        /// the current app session state.
        /// </remarks>
        public bool EnableUpdateAvailableEvents
        {
            // Changing this value does not restart or stop the timer by itself. The new value
            // takes effect at the next timer adjustment, timer tick or availability check.
            get => _enableUpdateAvailableEvents;
            set => _enableUpdateAvailableEvents = value;
        }

        /// <summary>
        /// An event raised when an update is available for the user. This event is not raised if an update is already
        /// applied.
        /// The event will be raised when the available version changes and when the availability of an applied update
        /// changes.
        /// </summary>
        public event EventHandler<SelfUpdateState>? UpdateAvailable;

        /// <summary>
        /// The observable state of the self update module
        /// </summary>
        internal IStateObservable<SelfUpdateState> StateObservable => _stateObservable.AsStateObservable;

        /// <summary>
        /// Sharing the observable's lock means state mutations and timer decisions cannot
        /// interleave.
        /// </summary>
        private object SyncRoot => _stateObservable.SyncRoot;

        /// <summary>
        /// Called when the scope is active.
        /// At this point the initial values of the user setting, EIM state, and omaha update status are captured.
        /// </summary>
        protected override async Task OnActiveAsync()
        {
            // Logs the auto-update mode as captured in the initial state, before any migration or
            // setting sync can change it.
            LogAutoUpdateMode(_stateObservable.GetCurrentState().AppliedAutoUpdateEnabled);

            if (_battlestarEnvironment.GetCurrentApValue() is { IsAutoUpdateDisabledLegacy: true })
            {
                // Awaited before the monitors start, so the migration's Omaha command claims the
                // Idle module before any setting-driven command can.
                await MigrateDisabledAutoUpdateConfigurationAsync();
            }

            // Runs once both the settings controller and the flags controller are active, without
            // blocking the rest of activation.
            WhenActive(_userSettingsModule.Controller, _phenotypeModule.FlagsController)
                .AsyncCall(FixAutoUpdateIfNeededAsync);

            Task appSessionModuleTask = MonitorAppSessionModuleStateAsync();
            Task autoUpdateEnabledTask = MonitorAutoUpdateEnabledAsync();
            Task monitorEimTask = MonitorEimStateAsync();

            // Activation stays pending while the three monitors run; they loop until the
            // invalidation token ends their streams.
            await Tasks.WhenAllCompletedOrAnyFaulted([
                appSessionModuleTask, autoUpdateEnabledTask, monitorEimTask
            ]);
        }

        private async Task FixAutoUpdateIfNeededAsync(
            IUserSettingsController userSettingsController,
            IPhenotypeFlagsController phenotypeFlagsController,
            CancellationToken ct)
        {
            // Waits at most about one second for Phenotype, so the flag read below may still use
            // values from before the sync.
            await WaitForPhenotypeFlagsAsync();

            if (!phenotypeFlagsController.Flags.FixAutoUpdateFeature.ForceEnableAutoUpdate) return;

            _log.Info($"Requesting reset of auto-update config");
            // Only writes the user setting. If that flips BattlestarAutoUpdateEnabled,
            // MonitorAutoUpdateEnabledAsync picks up the change and applies it to Omaha.
            userSettingsController.ProcessChangeUserSettingsRequest(new ChangeUserSettingsRequest
            {
                UserSettings =
                {
                    new ChangeUserSettingsRequest.Types.UserSetting
                    {
                        BattlestarAutoUpdateEnabled = true
                    }
                }
            });
        }


        /// <summary>
        /// If no other update tasks are in progress, query the Omaha update service to check for the availability of
        /// an update.
        /// </summary>
        public void CheckForUpdate() => CheckForUpdateAsync();

        /// <summary>
        /// Returns -1 inside ExecuteAndMonitorOmahaCommandAsync when another command holds the
        /// module. Even then, the availability check below still runs against the current state.
        /// </summary>
        private async Task CheckForUpdateAsync()
        {
            await ExecuteAndMonitorOmahaCommandAsync(
                ModuleState.Checking,
                OmahaCommandIntent.ForCheck(_battlestarEnvironment.GetCurrentVariant()));

            MaybeNotifyUpdateAvailability();
        }

        /// <summary>
        /// Installs an available applied update.
        /// </summary>
        public void StartUpdate()
        {
            // The emulator installer checks apply only once it is resolved and has published a
            // state; otherwise the update goes straight to Omaha.
            if (_emulatorInstallerModule != null
                && _emulatorInstallerModule.State.TryGetCurrentState(out var eimState))
            {
                if (eimState.IsBusy())
                {
                    _log.Info($"Emulator installer is busy. Deferring manual update check");
                    return;
                }
                if (eimState.StageCase is not EmulatorInstallerState.StageOneofCase.Installed)
                {
                    _log.Info($"Emulator not installed. Manually updating via emulator installer");
                    // When no emulator is installed, the installer handles the request instead of
                    // Omaha, and no Omaha background update event is logged.
                    _emulatorInstallerModule.HandleUserInstallRequest(userRequestingRelaunch: false);
                    return;
                }
            }

            _recorderLogger.LogInstantEvent(BattlestarEventCode.OmahaBackgroundUpdateStart);
            // The task is not awaited, so StartUpdate returns before the update runs; its result
            // is recorded by LogUpdateStageResult.
            UpdateAsync();
        }

        private async Task UpdateAsync()
        {
            // The update targets the version seen by the last check. Without a prior check that
            // found a version, nothing is sent to Omaha and -1 is logged as a failure.
            var nextVersion = _stateObservable.GetCurrentState().NextVersion;
            var exitCode = -1;
            if (!string.IsNullOrEmpty(nextVersion))
            {
                exitCode = await ExecuteAndMonitorOmahaCommandAsync(
                    ModuleState.Updating,
                    OmahaCommandIntent.ForUpdate(nextVersion, _battlestarEnvironment.GetCurrentVariant()));
            }

            LogUpdateStageResult(exitCode);
            MaybeNotifyUpdateAvailability();
        }

        protected override void OnInvalidated()
        {
            // Runs under the state lock, so no timer callback or adjustment can restart the timer
            // between the stop and the dispose.
            using (Lock.On(SyncRoot))
            {
                _idleUpdateCheckTimer.Stop();
                _idleUpdateCheckTimer.Dispose();

                // Clean up the startup deferral
                _startupEimDeferralCts?.Cancel();
                // Cancelling the deferral lets its observer task finish. That task releases its
                // pause only while the scope is still active, so the count is not decremented
                // here.
                _startupEimDeferralCts?.Dispose();
            }
        }

        /// <summary>
        /// Runs the app session side of the idle-check decision: it schedules the first check when
        /// no session module is available, then re-evaluates the timer on every session state
        /// change.
        /// </summary>
        private async Task MonitorAppSessionModuleStateAsync()
        {
            // Ensure that the app session module is available
            if (_appSessionModule == null || !CanResolve(_appSessionModule))
            {
                // Update checks are always "idle" in the absence of an app session module
                AdjustIdleUpdateCheckTimer();
                // A module that is supplied but not yet resolvable still falls through to
                // ResolveAsync, after the timer has been armed on the assumption of no session.
                if (_appSessionModule == null) return;
            }

            var resolvedAppSessionModule = await ResolveAsync<IAppSessionModule, Visible>(_appSessionModule, _appSessionModule);
            _observableAppSessionModuleState = resolvedAppSessionModule.ObservableAppSessionModuleState;

            // Each session change re-evaluates the timer, so an active session stops idle checks
            // and the end of a session re-arms them.
            await foreach (var state in _observableAppSessionModuleState.LatestChangesAsync(InvalidationToken))
            {
                AdjustIdleUpdateCheckTimer(state);
            }
        }

        private void AdjustIdleUpdateCheckTimer(AppSessionModuleState? state = null)
        {
            using (Lock.On(SyncRoot))
            {
                AdjustIdleUpdateCheckTimerLocked(state);
            }
        }

        /// <summary>
        /// Callers must already hold SyncRoot; both the Enabled check and the interval change rely
        /// on it.
        /// </summary>
        private void AdjustIdleUpdateCheckTimerLocked(AppSessionModuleState? state = null)
        {
            if (CanEnableIdleUpdateCheckLocked(state))
            {
                // A running timer is left alone, so repeated evaluations do not push the pending
                // check further back.
                if (!_idleUpdateCheckTimer.Enabled)
                {
                    // The next check is due one interval after the last one. For example, a last
                    // check at 10:00 evaluated at 10:20 gives 40 minutes. Evaluated at 11:30 the
                    // delay is -30 minutes, which is clamped to 1 ms.
                    TimeSpan nextCheckDelay = (_lastIdleUpdateCheckTimeUtc + _idleUpdateCheckInterval) - DateTime.UtcNow;
                    if (nextCheckDelay < _minIdleUpdateCheckInterval)
                        nextCheckDelay = _minIdleUpdateCheckInterval;

                    _log.Info($"next idle update check scheduled in {nextCheckDelay}");

                    _idleUpdateCheckTimer.Interval = nextCheckDelay;
                    _idleUpdateCheckTimer.Start();
                }
            }
            else
            {
                if (_idleUpdateCheckTimer.Enabled)
                {
                    _log.Info($"disabling idle update check");
                    _idleUpdateCheckTimer.Stop();
                }
            }
        }

        /// <summary>
        /// Idle checks need all three conditions: events enabled, no outstanding pause, and no
        /// active app session.
        /// </summary>
        private bool CanEnableIdleUpdateCheckLocked(AppSessionModuleState? state = null)
        {
            return _enableUpdateAvailableEvents
            && _activeCancelationPauseCount.Value == 0
            && IsAppSessionInactive(state);
        }

        private bool IsAppSessionInactive(AppSessionModuleState? state = null)
        {
            if (state == null)
            {
                // With no explicit state, the latest known session state is read; if none exists
                // yet, state stays null.
                _ = _observableAppSessionModuleState?.TryGetCurrentState(out state);
            }

            // A null state or a session without HasActiveSession both count as inactive.
            return state?.HasActiveSession() != true;
        }

        private void OnIdleUpdateCheckTimeUp(object sender, System.Timers.ElapsedEventArgs e)
        {
            using (Lock.On(SyncRoot))
            {
                // Conditions are checked again at fire time because a pause or a session may have
                // started after the timer was armed.
                if (!CanEnableIdleUpdateCheckLocked()) return;

                _log.Info($"kicking off idle update check");
                // The time is recorded before the check starts, so the next interval counts from
                // the start of this check, not its end.
                _lastIdleUpdateCheckTimeUtc = DateTime.UtcNow;
                CheckForUpdate();

                // Re-arms one interval from the time just recorded, but only if the timer is not
                // already running.
                AdjustIdleUpdateCheckTimerLocked();
            }
        }

        /// <summary>
        /// Raises UpdateAvailable at most once per pair of staged and next versions. Either version
        /// being set counts as an available update.
        /// </summary>
        private void MaybeNotifyUpdateAvailability()
        {
            SelfUpdateState curState;
            using (Lock.On(SyncRoot))
            {
                curState = StateObservable.GetCurrentState();

                if (!_enableUpdateAvailableEvents || (string.IsNullOrEmpty(curState.StagedVersion) && string.IsNullOrEmpty(curState.NextVersion)))
                {
                    // Clearing the memory means a version that reappears later, or one seen after
                    // events are re-enabled, is announced again.
                    _lastNotifiedUpdateAvailableState = null;
                    return;
                }

                // Only the two version fields are compared. Progress or status changes with the
                // same versions raise no event.
                if (_lastNotifiedUpdateAvailableState != null
                    && _lastNotifiedUpdateAvailableState.NextVersion == curState.NextVersion
                    && _lastNotifiedUpdateAvailableState.StagedVersion == curState.StagedVersion) return;

                _lastNotifiedUpdateAvailableState = curState;
            }

            // The handler runs outside the lock and receives a clone, so subscribers can neither
            // block state mutation nor change the stored state.
            var updateAvailableHandler = UpdateAvailable;
            updateAvailableHandler?.Invoke(this, curState.Clone());
        }

        /// <summary>
        /// Monitors changes to the user settings and if the Applied Auto Update Enabled value does not match, it requests
        /// that it be changed.
        /// </summary>
        private async Task MonitorAutoUpdateEnabledAsync()
        {
            await foreach (bool enabled in _userSettingsModule.ObservableSettingsState
                .LatestChangesOfAsync(s => s.BattlestarAutoUpdateEnabled, InvalidationToken))
            {
                var curState = _stateObservable.GetCurrentState();
                // Compares against Omaha's applied value, not the previous setting, so a setting
                // that already matches Omaha sends no command.
                if (enabled == curState.AppliedAutoUpdateEnabled) continue;

                if (curState.ModuleState != ModuleState.Idle)
                {
                    _log.Info($"Waiting to change auto-update to {enabled:enabled|disabled}");
                    // Commands run only from Idle, so the change is held until any check, update
                    // or emulator-driven stage returns the module to Idle.
                    await _stateObservable.WaitUntil(s => s.ModuleState == ModuleState.Idle, InvalidationToken);
                }

                _log.Info($"Changing auto-update to {enabled:enabled|disabled}");
                // A non-zero result, including -1 when another command claimed the module first,
                // leaves the mode unlogged. It is not retried until the setting changes again.
                if (await ExecuteEnableAutoUpdateAsync(enabled) == 0)
                {
                    LogAutoUpdateMode(enabled);
                }
            }
        }

        /// <summary>
        /// Request to enable or disable auto-update in the Omaha update service.
        /// </summary>
        /// <remarks>
        /// Requests are only executed when the <see cref="ModuleState"/> is <see cref="ModuleState.Idle"/>.
        /// </remarks>
        private async Task<int> ExecuteEnableAutoUpdateAsync(bool enabled)
        {
            bool idle = false;
            // Atomically claims the module: the busy state is set only when it is Idle and the
            // scope is live, and the idle flag records whether the claim succeeded.
            _stateObservable.Mutate(state =>
            {
                if (IsInvalidated || state.ModuleState != ModuleState.Idle) return false;
                state.ModuleState = ModuleState.Enabling;
                state.ClearErrorType();
                idle = true;
                return true;
            });

            if (!idle) return -1;

            // int.MinValue marks "no result". It remains the return value when the call throws
            // anything other than cancellation during invalidation.
            var exitCode = int.MinValue;
            Exception? exception = null;
            try
            {
                exitCode = await _omahaUpdateService.EnableAutoUpdateAsync(enabled, InvalidationToken);
            }
            catch (OperationCanceledException) when (IsInvalidated)
            {
                // Cancellation caused by invalidation propagates without a terminal state, since
                // the scope is shutting down; other cancellations are recorded as errors.
                throw;
            }
            catch (Exception e)
            {
                _log.Error($"Error changing auto-update: {e}");
                exception = e;
            }

            _stateObservable.Mutate(state =>
            {
                // After invalidation the state is left as it is, and the exit code stays the raw
                // command result.
                if (IsInvalidated) return false;
                exitCode = ApplyTerminalStateAndGetExitCode(state, exitCode, exception);
                return true;
            });

            return exitCode;
        }

        /// <summary>
        /// Finalizes the mutable <see cref="SelfUpdateState"/> after an action has completed.
        /// Transitions the state back to <see cref="ModuleState.Idle"/> and explicitly syncs the latest underlying Omaha keys.
        /// If an exception occurred, or a non-zero exit code was detected, it populates the corresponding error payloads.
        /// </summary>
        /// <returns>The exit code of the operation, or the Omaha error code if Omaha reported an error.</returns>
        private int ApplyTerminalStateAndGetExitCode(
            SelfUpdateState state,
            int commandExitCode,
            Exception? exception)
        {
            // Reads Omaha's applied auto-update value and staged version again, so the final state
            // reflects what the command changed on disk.
            state.ModuleState = ModuleState.Idle;
            UpdateObservableStateFromOmahaKeys(state);

            var exitCode = commandExitCode;
            if (exception != null)
            {
                // With an exception the returned code is the one passed in, usually int.MinValue,
                // and only ModuleError is set.
                state.ModuleError = new ModuleError { Exception = exception };
            }
            else if (state.OmahaError?.ErrorCode is var omahaErrorCode && omahaErrorCode != null)
            {
                // An Omaha error left by SyncState overrides the command's own exit code. For
                // example, with error code 7 and exit code 0, this returns 7.
                exitCode = (int)omahaErrorCode;
            }
            else if (exitCode != 0 && state.OmahaError == null)
            {
                // A non-zero exit with no Omaha error is reported as an applicator failure; for
                // example, exit code 3 yields ApplicatorError with ExitCode 3.
                state.ApplicatorError = new ApplicatorError { ExitCode = exitCode };
            }

            return exitCode;
        }

        /// <summary>
        /// Assigns updated properties from the Battlestar envmgr abstraction for Omaha keys.
        /// </summary>
        /// <returns>False if nothing changed</returns>
        private bool UpdateObservableStateFromOmahaKeys(SelfUpdateState mutableState)
        {
            bool changed = false;

            var appliedAutoUpdateEnabled = false;
            // With no AP value, auto-update counts as disabled.
            if (_battlestarEnvironment.GetCurrentApValue() is { } apValue)
            {
                appliedAutoUpdateEnabled = apValue.IsAutoUpdateEnabled;
            }
            // Each field is compared before it is assigned, so the result is true when either
            // value differs; that result feeds SyncState's own change flag.
            changed |= mutableState.AppliedAutoUpdateEnabled != appliedAutoUpdateEnabled;
            mutableState.AppliedAutoUpdateEnabled = appliedAutoUpdateEnabled;

            var stagedVersion = _battlestarEnvironment.GetStagedVersion();
            changed |= mutableState.StagedVersion != stagedVersion;
            mutableState.StagedVersion = stagedVersion;

            if (changed)
            {
                _log.Info($"Omaha data changed: au={appliedAutoUpdateEnabled}; stg={stagedVersion}");
            }

            return changed;
        }

        private async Task<int> ExecuteAndMonitorOmahaCommandAsync(
            ModuleState busyState,
            OmahaCommandIntent commandIntent)
        {
            // Uses the same Idle-to-busy claim as ExecuteEnableAutoUpdateAsync, so at most one
            // Omaha command runs at a time and a second caller gets -1 at once.
            bool idle = false;
            _stateObservable.Mutate(state =>
            {
                if (IsInvalidated || state.ModuleState != ModuleState.Idle) return false;
                state.ModuleState = busyState;
                state.ClearErrorType();
                idle = true;
                return true;
            });

            if (!idle) return -1;

            var exitCode = int.MinValue;
            Exception? exception = null;
            try
            {
                // Every frame from the command is mirrored into the state, and the exit code kept
                // is the one carried by the last frame.
                await foreach (var omahaState in commandIntent.Start(_omahaUpdateService, InvalidationToken))
                {
                    SyncState(omahaState);
                    exitCode = omahaState.RelevantExitCode;
                }
            }
            catch (OperationCanceledException) when (IsInvalidated)
            {
                throw;
            }
            catch (Exception e)
            {
                _log.Error($"Error executing update: {e}");
                exception = e;
            }

            // A stream that ends without frames or errors is still finalised, returning
            // int.MinValue through the terminal-state step.
            if (exitCode == int.MinValue && exception == null)
            {
                _log.Warn($"Unexpected end of Omaha update stream without a terminal status");
            }

            // Whatever the outcome, the module goes back to Idle unless the scope was invalidated,
            // which is what MonitorAutoUpdateEnabledAsync waits for.
            _stateObservable.Mutate(state =>
            {
                if (IsInvalidated) return false;
                exitCode = ApplyTerminalStateAndGetExitCode(state, exitCode, exception);
                return true;
            });

            return exitCode;
        }

        /// <summary>
        /// Mutates the latest module state against an incoming Omaha update state frame.
        /// Note: It does not reset the module state back to idle states.
        /// </summary>
        private void SyncState(OmahaUpdateState omahaState)
        {
            // Compares every field before overwriting it, so the return value tells whether any
            // field changed; LogStateChange runs only when one did.
            _stateObservable.Mutate(state =>
            {
                bool changed = false;

                changed |= state.OmahaUpdateStatus != omahaState.UpdateStatus;
                state.OmahaUpdateStatus = omahaState.UpdateStatus;

                // A frame without an available version keeps the last known next version, so an
                // update can still target the version found earlier.
                if (omahaState.AvailableVersion != null)
                {
                    changed |= state.NextVersion != omahaState.AvailableVersion;
                    state.NextVersion = omahaState.AvailableVersion;
                }

                changed |= state.BytesDownloaded != omahaState.BytesDownloaded;
                state.BytesDownloaded = omahaState.BytesDownloaded;
                changed |= state.TotalBytesToDownload != omahaState.TotalBytesToDownload;
                state.TotalBytesToDownload = omahaState.TotalBytesToDownload;
                // The percentage is an integer and is 0 when the total is unknown; for example, 50
                // of 200 bytes gives 25.
                var downloadedPercentage = omahaState.TotalBytesToDownload > 0
                    ? (int)(omahaState.BytesDownloaded * 100 / omahaState.TotalBytesToDownload)
                    : 0;
                changed |= state.DownloadedPercentage != downloadedPercentage;
                state.DownloadedPercentage = downloadedPercentage;

                changed |= state.InstallProgress != omahaState.InstallProgress;
                state.InstallProgress = omahaState.InstallProgress;
                changed |= state.InstallerResultCode != omahaState.InstallerResultCode;
                state.InstallerResultCode = omahaState.InstallerResultCode;

                changed |= state.CompletionMessage != omahaState.CompletionMessage;
                state.CompletionMessage = omahaState.CompletionMessage;

                // The error is rebuilt from each frame, so a later frame whose status is not Error
                // clears an earlier Omaha error.
                var newOmahaError = omahaState.UpdateStatus == OmahaUpdateStatus.Error
                    ? new OmahaError { ErrorCode = omahaState.OmahaErrorCode }
                    : null;
                // Equals is used so that two nulls count as unchanged.
                changed |= !Equals(state.OmahaError, newOmahaError);
                state.OmahaError = newOmahaError;

                // The AP value and staged version are read on every frame, which lets staging done
                // by Omaha show up while the command is still running.
                changed |= UpdateObservableStateFromOmahaKeys(state);

                if (changed)
                {
                    LogStateChange(omahaState, newOmahaError);
                }

                return changed;
            });
        }

        private static void LogStateChange(OmahaUpdateState state, OmahaError? newOmahaError)
        {
            var sb = new System.Text.StringBuilder();
            // Lines for download and install progress and for the error are appended only when
            // they carry a non-default value, which keeps the log entry short.
            sb.AppendLine($"Omaha state changed to:{Environment.NewLine}  {state.UpdateStatus}");

            if (!string.IsNullOrEmpty(state.AvailableVersion))
                sb.AppendLine($"  avail: {state.AvailableVersion}");

            if (state.BytesDownloaded > 0 || state.TotalBytesToDownload > 0)
                sb.AppendLine($"  dl prog: {state.BytesDownloaded}/{state.TotalBytesToDownload} bytes");

            if (state.InstallProgress > 0 || state.InstallerResultCode != 0)
                sb.AppendLine($"  inst prog: {state.InstallProgress}%, " +
                              $"result={state.InstallerResultCode}");

            if (newOmahaError is { ErrorCode: not 0 })
                sb.AppendLine($"  Omaha error: {newOmahaError.ErrorCode}");

            // Trim drops the trailing newline left by the last AppendLine.
            _log.Info($"{sb.ToString().Trim()}");
        }

        private void LogAutoUpdateMode(bool isEnabled)
        {
            // Extra record details are attached only in SxSU installs.
            _recorderLogger.LogInstantEvent(isEnabled ?
                BattlestarEventCode.OmahaAutoupdateAppliedModeEnabled :
                BattlestarEventCode.OmahaAutoupdateAppliedModeDisabled,
                _battlestarEnvironment.IsInstalledInSxsuMode ? CreateAutoUpdateModeRecordDetails() : null);
        }

        private void LogUpdateStageResult(int exitCode)
        {
            // In SxSU installs the Omaha details are attached to both the success and the failure
            // record.
            var recordDetails = _battlestarEnvironment.IsInstalledInSxsuMode
                ? new RecordDetails { GoogleUpdaterDetails = _battlestarEnvironment.OmahaDetails }
                : null;

            if (exitCode == 0)
            {
                _recorderLogger.LogInstantEvent(BattlestarEventCode.OmahaBackgroundUpdateSuccess, recordDetails);
            }
            else
            {
                // The failure record carries the exit code as its descriptor; -1 means no command
                // was sent or the module was busy, and int.MinValue means no result was received.
                _recorderLogger.LogInstantEventWithDescriptor(
                    BattlestarEventCode.OmahaBackgroundUpdateFailure,
                    exitCode,
                    recordDetails);
            }
        }

        private RecordDetails CreateAutoUpdateModeRecordDetails()
        {
            return new RecordDetails
            {
                BattlestarUpdateDetails = new BattlestarUpdateDetails
                {
                    InstallFolderType = _battlestarEnvironment.InstallFolderType
                },
                GoogleUpdaterDetails = _battlestarEnvironment.OmahaDetails
            };
        }

        /// <summary>
        /// This is a one-time migration. Legacy BliMACs installer changed auto-update from <see cref="AutoUpdateCmd.Enable"/>
        /// to <see cref="AutoUpdateCmd.Disable"/> by default.
        /// </summary>
        private async Task MigrateDisabledAutoUpdateConfigurationAsync()
        {
            _log.Info($"Migrating auto-update config...");
            // Goes through the same Idle claim as any other command. A non-zero result is logged
            // as a warning and is not retried during this activation.
            if (await ExecuteEnableAutoUpdateAsync(enabled: false) != 0)
            {
                _log.Warn($"Failed to migrate auto-update config");
            }
        }

        /// <summary>
        /// Monitors the <see cref="IEmulatorInstallerModule"/> state and triggers updates on omaha state and battlestar
        /// environment.
        /// </summary>
        private async Task MonitorEimStateAsync()
        {
            // Once resolved, StartUpdate can see the module as well.
            _emulatorInstallerModule = await ResolveAsync<IEmulatorInstallerModule, Visible>(
                _emulatorInstallerModuleResolvable, _emulatorInstallerModuleResolvable);

            // Local to the loop but captured by the mutation lambda, so it carries across emulator
            // stage changes. It marks that this monitor, rather than an Omaha command, put the
            // module into Updating.
            bool isEimDrivingUpdate = false;
            await foreach (var (_, eimState) in _emulatorInstallerModule.State
                .LatestChangesAsync(InvalidationToken))
            {
                _stateObservable.Mutate(s =>
                {
                    bool changed = false;
                    // Active emulator stages force the module into Updating even if it was Idle.
                    // This blocks Omaha commands and setting changes until the stage ends.
                    switch (eimState.StageCase)
                    {
                        case EmulatorInstallerState.StageOneofCase.CheckingForUpdate:
                            s.ModuleState = ModuleState.Updating;
                            s.OmahaUpdateStatus = OmahaUpdateStatus.CheckingForUpdate;
                            isEimDrivingUpdate = true;
                            changed = true;
                            break;
                        case EmulatorInstallerState.StageOneofCase.Downloading:
                            s.ModuleState = ModuleState.Updating;
                            s.OmahaUpdateStatus = OmahaUpdateStatus.Downloading;
                            // The emulator installer's byte counts are narrowed to uint.
                            // DownloadedPercentage is not recalculated here.
                            s.BytesDownloaded = (uint)eimState.Downloading.BytesDownloaded;
                            s.TotalBytesToDownload = (uint)eimState.Downloading.TotalBytesToDownload;
                            isEimDrivingUpdate = true;
                            changed = true;
                            break;
                        case EmulatorInstallerState.StageOneofCase.Installing:
                            s.ModuleState = ModuleState.Updating;
                            s.OmahaUpdateStatus = OmahaUpdateStatus.Installing;
                            s.InstallProgress = eimState.Installing.InstallProgress;
                            isEimDrivingUpdate = true;
                            changed = true;
                            break;
                        default:
                            // Only a hand-off from an active stage resets state; stages seen
                            // before any activity leave the module untouched.
                            if (isEimDrivingUpdate)
                            {
                                // Only Updating is reset, so a different busy state set by an
                                // Omaha command is left for that command to finalise.
                                if (s.ModuleState == ModuleState.Updating)
                                    s.ModuleState = ModuleState.Idle;

                                // Reaching Installed reports InstallComplete; any other end stage
                                // clears the status to Unspecified.
                                s.OmahaUpdateStatus = eimState.StageCase == EmulatorInstallerState.StageOneofCase.Installed
                                    ? OmahaUpdateStatus.InstallComplete
                                    : OmahaUpdateStatus.Unspecified;

                                // Reads the AP value and staged version again, since the emulator
                                // installer may have changed them on disk.
                                UpdateObservableStateFromOmahaKeys(s);

                                changed = true;
                                isEimDrivingUpdate = false;
                            }

                            // Any known stage outside of an active check, download or install means that EIM's
                            // initial evaluation has finished.
                            if (eimState.StageCase != EmulatorInstallerState.StageOneofCase.Unknown)
                            {
                                // Cancels only once. The pause taken in the constructor is then
                                // released through its observer task, which re-evaluates the idle
                                // timer when no other pause remains.
                                if (_startupEimDeferralCts?.IsCancellationRequested == false)
                                {
                                    _log.Info($"EIM has completed its initial evaluation sequence.", $"Releasing idle update deferral");
                                    _startupEimDeferralCts.Cancel();
                                }
                            }

                            break;
                    }
                    return changed;
                });
            }
        }

        private async Task WaitForPhenotypeFlagsAsync()
        {
            // Phenotype may not sync right away when an emulator is launched, so we give it a moment to do so
            _log.Info($"Waiting for Phenotype sync");
            // The default token means the sync attempt itself is never cancelled; only the wait
            // below is bounded.
            var syncTask = _phenotypeModule.BestEffortWaitForInitialSyncAsync(default);
            IPhenotypeModule.InitialSyncAttemptOutcome syncOutcome;
            // The result is read only if the task finished within one second; otherwise the flags
            // are used as they are.
            if (await syncTask.CompletesWithinAsync(TimeSpan.FromSeconds(1))
                && syncTask.TryGetCompletedResult(out syncOutcome))
            {
                _log.Info($"Phenotype sync has finished with the result {syncOutcome}");
            }
            else
            {
                _log.Warn($"Couldn't sync Phenotype flags");
            }
        }

        /// <summary>
        /// <para>Blocks background update checks from firing until the given cancellation token is cancelled.</para>
        /// 
        /// <para>When the <see cref="CancellationToken"/> fires, the timer resumes automatically in the background.</para>
        /// </summary>
        /// <param name="ct">The cancellation token that controls the pause. Cancelling this token resumes idle update checks.</param>
        public void PauseIdleUpdateChecks(CancellationToken ct)
        {
            PauseIdleUpdateChecksInternal(ct, out _);
        }

        void ISelfUpdateControllerTestInterface.PauseIdleUpdateChecks(CancellationToken ct, out Task cancellationObservingTask)
        {
            PauseIdleUpdateChecksInternal(ct, out cancellationObservingTask);
        }

        private void PauseIdleUpdateChecksInternal(CancellationToken ct, out Task cancellationObservingTask)
        {
            // Pauses nest: only the first pause stops the timer, and each pause later releases its
            // own count.
            if (_activeCancelationPauseCount.IncrementAndGet() == 1)
            {
                _log.Info($"First active observer detected. Stopping idle update check timer.");
                StopIdleUpdateCheckTimer();
            }

            // Each pause gets its own observer task; the test interface exposes it so tests can
            // wait for the release.
            cancellationObservingTask = ObservePauseCancellationAsync();

            async Task ObservePauseCancellationAsync()
            {
                // The linked token ends the wait when either the caller's token or the scope's
                // invalidation fires.
                using var observingCt = LinkedCancellationToken.Create(InvalidationToken, ct);
                try
                {
                    // The delay never completes by itself, so only cancellation of the linked
                    // token ends the pause.
                    await Task.Delay(Timeout.InfiniteTimeSpan, observingCt.Token);
                }
                catch (OperationCanceledException) { }
                finally
                {
                    // If the overall pause block fails or is canceled, decrement and re-evaluate timer conditions.
                    if (IsActive) OnCancellationPauseReleased();
                }
            }
        }

        private void OnCancellationPauseReleased()
        {
            // Only the release that brings the count back to zero re-arms the timer, and only if
            // the other idle conditions also hold.
            if (_activeCancelationPauseCount.DecrementAndGet() == 0)
            {
                _log.Info($"Last active observer released. Re-evaluating idle update check timer.");
                AdjustIdleUpdateCheckTimer();
            }
        }

        private void StopIdleUpdateCheckTimer()
        {
            using (Lock.On(SyncRoot))
            {
                // Stops only a running timer, under the same lock as the other timer changes.
                if (_idleUpdateCheckTimer.Enabled)
                {
                    _log.Info($"Explicitly disabling idle update check via observer override.");
                    _idleUpdateCheckTimer.Stop();
                }
            }
        }

    }
}

/*
 * Decides whether and when to install the full emulator variant and drives the install through an
 * install handler. Once the recorder state is available, InitializeAsync logs the starting
 * variant, then StartEmulatorInstallationAsync either marks the emulator as installed or loops
 * over changes of a combined precondition stream: the auto-update setting, a manual retry counter
 * and a timer retry counter. Each change goes through ReactToStateAsync, which uses the current
 * installer stage to skip, ask for consent, defer or run an install. Failures schedule a backoff
 * timer whose callback bumps the timer counter, which feeds the loop again. The loop ends once the
 * shared state reports Installed.
 */
#nullable enable

using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.EmulatorInstaller.StateMachineImpl;
using Google.Hpe.Service.Launch;
using Google.Hpe.Service.UserSettings;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.OmahaInteg;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.CrashUploader.Api;
using Google.Play.Games.Service.Recorder.API;
using Google.Hpe.Shared.V1;
using static Google.Hpe.Service.EmulatorInstaller.StateMachineImpl.EmulatorInstallerStateExtensions;

namespace Google.Hpe.Service.EmulatorInstaller;

/// <summary>
///     Module handling the installation of the emulator.
/// </summary>
public class EmulatorInstallerModule
    : Module<BssStages.Visible>, IEmulatorInstallerModule, IStagePrecondition<BssStages.EmulatorCompatible>
{
    /// <summary>
    /// Crash-report annotation key holding the variant name: "Full" when installed or staged,
    /// otherwise the current variant's name.
    /// </summary>
    private const string CrashAnnotation = "InstallVariant";
    private static readonly Logger _log = Logger.ForEnclosingType();
    /// <summary>
    /// Emits a new InstallPreconditionState whenever any of its three inputs changes; this is the
    /// only stream the install loop reacts to.
    /// </summary>
    private readonly IAsyncObservable<InstallPreconditionState> _eimPreconditionState;
    /// <summary>
    /// Counter that only goes up; ReactToStateAsync detects a new user request by comparing it with
    /// _lastProcessedManualRetry, not by its absolute value.
    /// </summary>
    private readonly MutableObservable<int> _manualRetryState = new(0);
    private readonly MutableProtoObservable<EmulatorInstallerState> _state;
    private readonly IBssCrashReporter _crashReporter;
    private readonly IBattlestarEnvironment _battlestarEnvironment;
    private readonly IRecorderLogger _recorderLogger;
    private readonly IDelayerLite _delayer;
    private readonly TimeSpan _conversionDelay;
    /// <summary>
    /// Bumped by OnRetryTimerElapsed; compared with _lastProcessedTimerRetry in the same way as the
    /// manual counter.
    /// </summary>
    private readonly MutableObservable<int> _timerRetryState = new(0);
    private readonly IEventSchedulerFactory _eventSchedulerFactory;
    private readonly IOmahaInstallHandler _omahaInstallHandler;
    private readonly IExitService _exitService;
    /// <summary>
    /// Exponent for the backoff delay; reset to 0 when a manual retry leaves the Failed stage.
    /// </summary>
    private int _exponentialBackoffAttemptCount;
    /// <summary>
    /// Incremented once per install attempt, including a successful resume from the Running stage,
    /// so backoff can be scheduled at most once per attempt.
    /// </summary>
    private int _installAttemptId;
    /// <summary>
    /// Set when the raw launch arguments contain "/gpt"; cleared by the consent or deferral branch,
    /// so deferral happens at most once per run.
    /// </summary>
    private bool _isPcGameIntent;
    private int _lastScheduledBackoffAttemptId;
    private int _lastProcessedManualRetry;
    private int _lastProcessedTimerRetry;
    /// <summary>
    /// Assigned in InitializeAsync, which runs before StartEmulatorInstallationAsync, so later uses
    /// rely on it being non-null.
    /// </summary>
    private IRecorderState? _recorderState;
    /// <summary>
    /// Created only when an install is still needed; while null, ScheduleBackoffTimer does nothing.
    /// </summary>
    private IEventScheduler? _retryTimerScheduler;

    public IAsyncObservable<EmulatorInstallerState> State => _state;

    /// <inheritdoc />
    public EmulatorInstallerModule(
        MutableProtoObservable<EmulatorInstallerState> state,
        IOmahaInstallHandler omahaInstallHandler,
        IUserSettingsModule userSettingsModule,
        IBattlestarEnvironment battlestarEnvironment,
        LaunchArgs launchArgs,
        IEventSchedulerFactory eventSchedulerFactory,
        IDelayerLite delayer,
        IBssCrashReporter crashReporter,
        IRecorderModule recorderModule,
        IExitService exitService)
        : base(null)
    {
        _state = Require.NotNull(state);
        _omahaInstallHandler = Require.NotNull(omahaInstallHandler);
        _battlestarEnvironment = Require.NotNull(battlestarEnvironment);
        _eventSchedulerFactory = Require.NotNull(eventSchedulerFactory);
        _crashReporter = Require.NotNull(crashReporter);
        _recorderLogger = Require.NotNull(recorderModule).GlobalRecorderLogger;
        _exitService = Require.NotNull(exitService);
        // launchArgs is null-checked here, and the next line relies on that check having already
        // run.
        _isPcGameIntent = Require.NotNull(launchArgs).RawArgs.Contains("/gpt");
        // A non-zero delay makes the installation start wait before it inspects the variant.
        _conversionDelay = launchArgs.ConversionDelay;
        _delayer = Require.NotNull(delayer);

        IAsyncObservable<bool> autoUpdateState =
            Require.NotNull(userSettingsModule).ObservableSettingsState
                .Map(s => s.BattlestarAutoUpdateEnabled);

        _eimPreconditionState = autoUpdateState.Combine(
            _manualRetryState,
            _timerRetryState,
            (isAutoUpdate, manualRetries, timerRetries) =>
                new InstallPreconditionState(isAutoUpdate, manualRetries, timerRetries));

        // Startup order: InitializeAsync receives the recorder state first, then
        // StartEmulatorInstallationAsync runs.
        WhenActive(Require.NotNull(recorderModule).RecorderState)
            .After(InitializeAsync)
            .AsyncCall(StartEmulatorInstallationAsync);
    }

    /// <summary>
    /// Records the variant found at startup as a test code and, when it maps to a logged value, as
    /// a session invariant.
    /// </summary>
    private Task InitializeAsync(IRecorderState recorderState, CancellationToken ct)
    {
        _recorderState = recorderState;

        InstallVariant initialVariant = _battlestarEnvironment.GetCurrentVariant();
        _log.Info($"Initial install variant is {(int)initialVariant}");

        // For example, Thin maps to BattlestarInstallVariantThin, while any other value besides
        // Full maps to Unknown and adds no test code.
        TestCode variantTestCode = initialVariant switch
        {
            InstallVariant.Full => TestCode.BattlestarInstallVariantFull,
            InstallVariant.Thin => TestCode.BattlestarInstallVariantThin,
            _ => TestCode.Unknown
        };
        if (variantTestCode != TestCode.Unknown)
        {
            _recorderState.AddTestCode((int)variantTestCode);
        }

        // The cast is used only if the variant's numeric value is defined in LoggedInstallVariant;
        // otherwise it is Unknown and no invariants are merged.
        var loggedInstallVariant = Enum.IsDefined(typeof(LoggedInstallVariant), (int)initialVariant)
            ? (LoggedInstallVariant)initialVariant
            : LoggedInstallVariant.Unknown;
        if (loggedInstallVariant != LoggedInstallVariant.Unknown)
        {
            _recorderState.MergeSessionInvariants(new SessionInvariants
            {
                InstallVariant = loggedInstallVariant
            });
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Blocks the EmulatorCompatible stage until the state is Installed without a pending restart.
    /// The linked token ends the wait on module shutdown as well as on the caller's cancellation.
    /// </summary>
    async Task IStagePrecondition<BssStages.EmulatorCompatible>.WaitAsync(CancellationToken ct)
    {
        using LinkedCancellationToken linkedCt = LinkedCancellationToken.Create(ct, ModuleShutdownToken);
        await _state.WaitUntil(state => state.Installed is { RestartRequired: false },
            linkedCt);
    }

    /// <summary>
    /// A relaunch request exits the app only when an installed conversion is waiting for a restart.
    /// In every other case the manual retry counter is bumped, and the loop reads that bump as
    /// manualRetryTriggered.
    /// </summary>
    public void HandleUserInstallRequest(bool userRequestingRelaunch)
    {
        _log.Info($"Received request to install{userRequestingRelaunch: with relaunch|}");

        if (userRequestingRelaunch)
        {
            // Logic to only relaunch when converted. We don't want to kill the service during install.
            if (_state.TryGetCurrentState(out EmulatorInstallerState? state)
                && state.Installed is { RestartRequired: true })
            {
                _log.Info("Relaunching to apply conversion.");
                _exitService.ExitApp(IExitService.ExitType.RestartAndUpdate,
                    ServiceExitReason.EmulatorInstallUserCancel);
                return;
            }

            _log.Warn("Ignoring request to relaunch due to state. Retying update instead.");
        }

        // We want to also retry update if the software was already installed, as the user might relaunch the app to
        // update after a failed install/download that didn't require relaunching.
        int currentCount = _manualRetryState.GetCurrentState();
        _manualRetryState.Commit(currentCount + 1);
    }

    private async Task StartEmulatorInstallationAsync(CancellationToken ct)
    {
        // Resets the published state to Idle before any decision is made.
        _state.TransitionToIdle();

        if (_conversionDelay != TimeSpan.Zero)
        {
            _log.Debug("Delaying installation...");
            // Publishing starts before the delay, so observers are not held back while it runs.
            _state.StartPublishing();
            await _delayer.Delay(_conversionDelay, ct);
        }

        InstallVariant currentVariant = _battlestarEnvironment.GetCurrentVariant();
        // Unknown counts as installed, so no install is attempted for an unrecognized variant.
        // Example: current Thin with staged Full leads to Installed with restartRequired true.
        bool isCurrentlyInstalled = currentVariant is InstallVariant.Unknown or InstallVariant.Full;
        bool isStaged = _battlestarEnvironment.GetStagedVariant() == InstallVariant.Full;

        if (isCurrentlyInstalled || isStaged)
        {
            _log.Info("Emulator already installed");
            _state.TransitionToInstalled(restartRequired: !isCurrentlyInstalled);
            _crashReporter.UpdateAnnotation(CrashAnnotation, "Full");
            _state.StartPublishing();
            return;
        }

        _log.Info("Emulator not installed. Observing preconditions...");

        _crashReporter.UpdateAnnotation(CrashAnnotation, currentVariant.ToString());

        _state.StartPublishing();
        // Created before the loop so that backoff scheduled during the first evaluation has a
        // timer to use.
        _retryTimerScheduler = _eventSchedulerFactory.Create(OnRetryTimerElapsed);

        try
        {
            // Each distinct precondition value is evaluated in turn against the state as it is at
            // that moment.
            await foreach (InstallPreconditionState preconditionState in _eimPreconditionState.LatestChangesAsync(ct))
                try
                {
                    await ReactToStateAsync(_state.GetCurrentState(), preconditionState, ct);
                    // Leaving the loop on any Installed state ends observation. Only a completed
                    // conversion, with no restart pending, is also recorded as Full in the
                    // recorder's test codes and global state.
                    if (_state.GetCurrentState().Installed is { RestartRequired: var restartRequired })
                    {
                        if (!restartRequired)
                        {
                            _recorderState!.AddTestCode((int)TestCode.BattlestarInstallVariantFull);
                            _recorderState.MergeGlobalState(new GlobalState.GlobalState
                            {
                                UpdatedInstallVariant = LoggedInstallVariant.Full
                            });
                        }

                        _log.Info($"Installation complete. Restart required: {restartRequired}");
                        break;
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _log.Error($"Exception during evaluation: {ex}");
                    if (_state.GetCurrentState().StageCase != EmulatorInstallerState.StageOneofCase.Failed)
                    {
                        _state.TransitionToFailed();
                        _recorderLogger.LogInstantEventWithDescriptor(BattlestarEventCode.EimExceptionFirstThrow,
                            ex.HResult, null);
                    }

                    ScheduleExponentialBackoff();
                }
        }
        catch (OperationCanceledException)
        {
            _log.Info("Installation canceled due to module shutdown");
            // On shutdown, an unfinished install is marked Canceled and logged with the
            // ShuttingDown reason before the cancellation is rethrown.
            if (_state.GetCurrentState().StageCase
                is not (EmulatorInstallerState.StageOneofCase.Installed
                    or EmulatorInstallerState.StageOneofCase.Canceled))
            {
                _state.TransitionToCanceled();
                _recorderLogger.LogInstantEventWithDescriptor(BattlestarEventCode.EimExceptionFirstThrow,
                    (int)EmulatorInstallerState.Types.Failed.Types.FailedReason.ShuttingDown, null);
            }

            throw;
        }
    }

    private async Task ReactToStateAsync(EmulatorInstallerState currentState, InstallPreconditionState preconditionState,
        CancellationToken ct)
    {
        _log.Info("Evaluating install pre-conditions");

        // Example: a manual count of 2 against a last processed value of 1 gives true. Both
        // last-processed values are updated before the switch, so early returns still consume the
        // bumps and the same emission never triggers twice.
        bool manualRetryTriggered = preconditionState.ManualRetryCount > _lastProcessedManualRetry;
        bool timerRetryTriggered = preconditionState.TimerRetryCount > _lastProcessedTimerRetry;

        _lastProcessedManualRetry = preconditionState.ManualRetryCount;
        _lastProcessedTimerRetry = preconditionState.TimerRetryCount;

        bool shouldCheckAndResume = true;

        // Stages not named in this switch fall through to the checks below with
        // shouldCheckAndResume still true.
        switch (currentState.StageCase)
        {
            // A Running stage means an install may already be in progress. If check-and-resume
            // succeeds, it counts as an attempt without a new install. Otherwise shouldCheckAndResume
            // becomes false, so RunInstallAsync skips a second check.
            case EmulatorInstallerState.StageOneofCase.Running:
                if (await _omahaInstallHandler.CheckAndResumeExistingInstallAsync(ct))
                {
                    _installAttemptId++;
                    HandleStateAfterInstallAttempt();
                    return;
                }

                shouldCheckAndResume = false;
                break;

            case EmulatorInstallerState.StageOneofCase.RequireConsent:
                // Stays waiting until auto-update is enabled or the user retries manually.
                if (!preconditionState.IsAutoUpdateEnabled && !manualRetryTriggered)
                {
                    return;
                }

                _log.Info("Consent received. Proceeding to install");
                break;

            case EmulatorInstallerState.StageOneofCase.Deferred
                or EmulatorInstallerState.StageOneofCase.WaitingForNativeGame:
                if (!timerRetryTriggered && !manualRetryTriggered)
                {
                    return;
                }

                _log.Info("Deferment ended. Proceeding with install");
                break;

            case EmulatorInstallerState.StageOneofCase.Failed:
                // A manual retry restarts the backoff sequence at one minute; a timer retry keeps
                // the current exponent.
                if (manualRetryTriggered)
                {
                    _log.Info("Manual retry requested. Resetting backoff and proceeding");
                    _exponentialBackoffAttemptCount = 0;
                }
                else if (timerRetryTriggered)
                {
                    _log.Info("Exponential backoff timer elapsed. Retrying install");
                }
                else
                {
                    return;
                }

                break;

            case EmulatorInstallerState.StageOneofCase.None
                or EmulatorInstallerState.StageOneofCase.Canceled
                or EmulatorInstallerState.StageOneofCase.Installed
                or EmulatorInstallerState.StageOneofCase.ShuttingDown:
                return; // Already handled or terminal
        }

        // Without auto-update or a manual request, consent is required. Clearing the PC game flag
        // means a later consented install is not deferred. The transition and its event happen
        // only on entering RequireConsent.
        if (!preconditionState.IsAutoUpdateEnabled && !manualRetryTriggered)
        {
            _isPcGameIntent = false;
            if (currentState.StageCase != EmulatorInstallerState.StageOneofCase.RequireConsent)
            {
                _log.Info("Auto update disabled. Waiting for consent");
                _state.TransitionToRequireConsent();
                _recorderLogger.LogInstantEvent(BattlestarEventCode.EimConsentNeeded, null);
            }

            return;
        }

        if (_isPcGameIntent)
        {
            _log.Info("PC game intent detected. Deferring emulator installation");
            _isPcGameIntent = false;
            // Defers once to WaitingForNativeGame with a 30-second timer, unless the stage is
            // already Deferred.
            if (currentState.StageCase != EmulatorInstallerState.StageOneofCase.Deferred)
            {
                _state.TransitionToWaitingForNativeGame();
                // The timer bump later reaches ReactToStateAsync, where WaitingForNativeGame
                // proceeds to install as Deferred does.
                ScheduleBackoffTimer(TimeSpan.FromSeconds(30));
            }

            return;
        }

        _log.Info("Preconditions met. Proceeding to install");
        await RunInstallAsync(ct, shouldCheckAndResume);
    }

    private async Task RunInstallAsync(CancellationToken ct, bool attemptCheckAndResume)
    {
        // Incremented before the attempt, so a failure handled during or after it is deduplicated
        // against this attempt's id.
        _installAttemptId++;

        _log.Info($"Running install attempt {_installAttemptId}");

        if (attemptCheckAndResume)
        {
            // If the check and resume fails, proceed to a full install
            if (await _omahaInstallHandler.CheckAndResumeExistingInstallAsync(ct))
            {
                HandleStateAfterInstallAttempt();
                return;
            }
        }
        
        // Runs only when resume was skipped or did not succeed.
        await _omahaInstallHandler.RunInstallAsync(ct);

        HandleStateAfterInstallAttempt();
    }

    private void HandleStateAfterInstallAttempt()
    {
        // Reads the stage set while the handler ran: Failed schedules backoff, and Installed
        // refreshes the crash annotation from the environment.
        EmulatorInstallerState currentState = _state.GetCurrentState();

        if (currentState.StageCase == EmulatorInstallerState.StageOneofCase.Failed)
        {
            ScheduleExponentialBackoff();
        }
        else if (currentState.StageCase == EmulatorInstallerState.StageOneofCase.Installed)
        {
            _crashReporter.UpdateAnnotation(CrashAnnotation, _battlestarEnvironment.GetCurrentVariant().ToString());
        }
    }

    private void ScheduleExponentialBackoff()
    {
        // Skips a second backoff for the same attempt, for example when an exception follows a
        // failure that HandleStateAfterInstallAttempt already handled. An id of 0 means no attempt
        // has run yet, and that case is never skipped.
        if (_installAttemptId > 0 && _installAttemptId == _lastScheduledBackoffAttemptId)
        {
            return;
        }

        _lastScheduledBackoffAttemptId = _installAttemptId;

        // Delays by count: 1 gives 1 minute, 2 gives 3, 3 gives 9, 4 gives 27, 5 gives 81, and 6
        // gives 243, which is capped to 240 minutes.
        _exponentialBackoffAttemptCount++;
        // 1 minute * 3 ^ attempt_number, capped at 4 hours
        TimeSpan backoffDelay =
            TimeSpan.FromMinutes(Math.Min(1 * Math.Pow(3, _exponentialBackoffAttemptCount - 1),
                TimeSpan.FromHours(4).TotalMinutes));

        if (backoffDelay > TimeSpan.FromHours(4))
        {
            backoffDelay = TimeSpan.FromHours(4);
        }

        ScheduleBackoffTimer(backoffDelay);
    }

    private void ScheduleBackoffTimer(TimeSpan delay)
    {
        _log.Info($"Scheduling timer trigger in {delay}");
        _retryTimerScheduler?.RescheduleEvent(delay);
    }

    /// <summary>
    /// Bumping the counter emits a new precondition value, which ReactToStateAsync sees as
    /// timerRetryTriggered.
    /// </summary>
    private void OnRetryTimerElapsed()
    {
        int currentCount = _timerRetryState.GetCurrentState();
        _timerRetryState.Commit(currentCount + 1);
    }

    /// <summary>
    /// The two inputs that upon change cause us to reevaluate our emulator installation state.
    /// </summary>
    private record InstallPreconditionState(bool IsAutoUpdateEnabled, int ManualRetryCount, int TimerRetryCount);
}

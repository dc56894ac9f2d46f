/*
 * Moves the process through the ordered stages Runnable, Visible and EmulatorCompatible, and
 * starts the eager services bound to each stage once that stage is reached. Each Ensure method
 * activates its stage in the controller, annotates crash reports, logs a transition metric with
 * the delay since the previous stage, and then runs a start pass. A start pass begins each reached
 * stage's services at most once, always in stage order. Dispatch and EnsureRunnable(true) can hold
 * those passes back until a dispatched action has finished. Once exit has been requested or the
 * top-level scope is no longer active, transitions, dispatches and start passes do nothing, and
 * the reported stage is Shutdown.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.DIUtils;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.CrashUploader.Api;
using Google.Play.Games.Service.Recorder.API;
using Google.Play.Games.Service.Util;

namespace Google.Hpe.Service.Launch;

/// <inheritdoc cref="IStageManager" />
public sealed class StageManager : IStageManager
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    private readonly IRecorderModule _recorderModule;
    private readonly IBssCrashReporter _crashReporter;
    private readonly BssStartTime _bssStartTime;
    private readonly ITimer _timer;
    private readonly IExitService _exitService;
    private readonly IResolvable<EagerServices<BssStages.Runnable>> _eagerRunnableServicesResolvable;
    private readonly IResolvable<EagerServices<BssStages.Visible>> _eagerVisibleServicesResolvable;
    private readonly IResolvable<EagerServices<BssStages.EmulatorCompatible>>
        _eagerEmulatorCompatibleServicesResolvable;

    /// <summary>
    /// Stage scopes are activated here; IsDisabled also reads whether this controller's top-level
    /// scope is still active.
    /// </summary>
    private readonly ProgramStagesController _programStagesController = new();

    /// <summary>
    /// Held while a dispatched action or a start pass runs, so a nested start pass returns at once
    /// instead of running inside them.
    /// </summary>
    private AtomicBoolean _suppressEagerServices;
    /// <summary>
    /// Set by EnsureRunnable(true) and cleared only when a dispatched action returns normally;
    /// while it is set, no eager services start, not even Runnable ones.
    /// </summary>
    private AtomicBoolean _waitForDispatch;

    /// <summary>
    /// Each stage timer stays null until its stage is entered; it feeds the delay logged on
    /// entering the next stage and on starting that stage's services.
    /// </summary>
    private RunningTimer? _timerSinceRunnable;
    /// <summary>
    /// Each started flag is flipped once, so a stage's services start at most once even when start
    /// passes repeat.
    /// </summary>
    private AtomicBoolean _runnableServicesStarted;

    private RunningTimer? _timerSinceVisible;
    private AtomicBoolean _visibleServicesStarted;

    private RunningTimer? _timerSinceEmulatorCompatible;
    private AtomicBoolean _emulatorCompatibleServicesStarted;

    /// <summary>Constructor.</summary>
    /// <param name="recorderModule"><see cref="IRecorderModule"/> to use.</param>
    /// <param name="crashReporter"><see cref="IBssCrashReporter"/> to use.</param>
    /// <param name="bssStartTime"><see cref="BssStartTime"/> to use.</param>
    /// <param name="timer"><see cref="ITimer"/> to use.</param>
    /// <param name="exitService"><see cref="IExitService"/> to use.</param>
    /// <param name="battlestarEnvironment"><see cref="IBattlestarEnvironment"/> to use.</param>
    /// <param name="eagerRunnableServicesResolvable">
    /// (<see cref="EagerServices{Runnable}"/>)<see cref="IResolvable{T}"/> to use.
    /// </param>
    /// <param name="eagerVisibleServicesResolvable">
    /// (<see cref="EagerServices{Visible}"/>)<see cref="IResolvable{T}"/> to use.
    /// </param>
    /// <param name="eagerEmulatorCompatibleServicesResolvable">
    /// (<see cref="EagerServices{EmulatorCompatible}"/>)
    /// <see cref="IResolvable{T}"/> to use.
    /// </param>
    public StageManager(
        IRecorderModule recorderModule,
        IBssCrashReporter crashReporter,
        BssStartTime bssStartTime,
        ITimer timer,
        IExitService exitService,
        IBattlestarEnvironment battlestarEnvironment,
        IResolvable<EagerServices<BssStages.Runnable>> eagerRunnableServicesResolvable,
        IResolvable<EagerServices<BssStages.Visible>> eagerVisibleServicesResolvable,
        IResolvable<EagerServices<BssStages.EmulatorCompatible>> eagerEmulatorCompatibleServicesResolvable)
    {
        _recorderModule = Require.NotNull(recorderModule);
        _crashReporter = Require.NotNull(crashReporter);
        _bssStartTime = Require.NotNull(bssStartTime);
        _timer = Require.NotNull(timer);
        _exitService = Require.NotNull(exitService);
        // As an exit task, this makes crash reports show the Shutdown stage once the exit service
        // runs its exit tasks.
        _exitService.AddExitTask(UpdateCrashAnnotationStageToShutdownAsync);

        // One of the two environment scopes is activated before any stage is entered.
        if (battlestarEnvironment.IsDev)
        {
            _programStagesController.Activate<BssStages.DevEmulator>();
        }
        else
        {
            _programStagesController.Activate<BssStages.GooglePlayGames>();
        }

        _eagerRunnableServicesResolvable = Require.NotNull(eagerRunnableServicesResolvable);
        _eagerVisibleServicesResolvable = Require.NotNull(eagerVisibleServicesResolvable);
        _eagerEmulatorCompatibleServicesResolvable = Require.NotNull(eagerEmulatorCompatibleServicesResolvable);
    }

    /// <inheritdoc cref="IStageManager.Dispatch" />
    public void Dispatch<TArgs>(Action<TArgs> action, TArgs args)
    {
        // After exit begins, the action is logged and dropped without running, and no exception is
        // thrown.
        if (IsDisabled)
        {
            _log.Info($"Shutting down; not dispatching {Namer.Name<TArgs>()}");

            return;
        }

        Require.NotNull(action);

        // Dispatching before EnsureRunnable fails this check.
        Check.True(IsRunnable());

        try
        {
            // Start passes triggered inside the action, for example through EnsureVisible, return
            // early; the pass at the end of Dispatch starts those services once the action has
            // finished.
            _suppressEagerServices.Value = true;

            action(args);

            // Reached only if the action returns normally; an exception is turned into a fatal
            // error and leaves the wait flag set.
            _waitForDispatch.Value = false;
        }
        catch (Exception e)
        {
            throw Fatality.Finish(e);
        }
        finally
        {
            _suppressEagerServices.Value = false;
        }

        // Runs after the finally block has released suppression, so services for every stage
        // entered during the action start here.
        StartApplicableEagerServices();
    }

    private bool IsDisabled => _exitService.ExitAppCalled || !_programStagesController.IsTopLevelScopeActive;

    private void StartApplicableEagerServices()
    {
        if (IsDisabled)
        {
            return;
        }

        // This also guards against reentrancy: if an eager Runnable service calls EnsureVisible,
        // the inner pass returns here and the outer pass then finds Visible active and starts its
        // services.
        if (!_suppressEagerServices.CompareAndSet(false, true))
        {
            return;
        }

        try
        {
            // Still waiting for the first completed dispatch, so the pass starts nothing.
            if (_waitForDispatch)
            {
                return;
            }

            StartEagerServices(
                ref _runnableServicesStarted,
                _timerSinceRunnable,
                _eagerRunnableServicesResolvable,
                BssProgramStage.Runnable);

            // Each later stage is checked only after the earlier stage's services have started,
            // which keeps the start order Runnable, Visible, EmulatorCompatible.
            if (!IsVisible())
            {
                return;
            }

            StartEagerServices(
                ref _visibleServicesStarted,
                _timerSinceVisible,
                _eagerVisibleServicesResolvable,
                BssProgramStage.Visible);

            if (!IsEmulatorCompatible())
            {
                return;
            }

            StartEagerServices(
                ref _emulatorCompatibleServicesStarted,
                _timerSinceEmulatorCompatible,
                _eagerEmulatorCompatibleServicesResolvable,
                BssProgramStage.EmulatorCompatible);
        }
        finally
        {
            // Releasing the flag lets later transitions or dispatches run their own passes.
            _suppressEagerServices.Value = false;
        }
    }

    private void StartEagerServices<T>(
        ref AtomicBoolean eagerServicesStarted,
        RunningTimer? timerSinceStageStart,
        IResolvable<EagerServices<T>> eagerServicesResolvable,
        BssProgramStage stage)
    {
        // The flag is set before Start, so services that fail to start are not retried; the
        // failure becomes fatal.
        if (!eagerServicesStarted.CompareAndSet(false, true))
        {
            return;
        }

        // Null when the stage timer was never set; the log then shows no number and the metric
        // records 0.
        var startDelayMs = timerSinceStageStart?.ElapsedMilliseconds();
        _log.Info($"Starting eager {typeof(T).Name} services after {startDelayMs}ms delay");

        _recorderModule.GlobalRecorderLogger.LogInstantEventWithDescriptorAndMetric(
            BattlestarEventCode.EagerServicesStarted,
            (int)stage,
            startDelayMs ?? 0);

        var runningTimer = _timer.StartTimer();

        try
        {
            // The services are resolved only here, so they are built when their stage is first
            // started and not before.
            eagerServicesResolvable.Resolve().Start();
        }
        catch (Exception e)
        {
            _recorderModule.GlobalRecorderLogger.LogInstantEventWithDescriptorAndMetric(
                BattlestarEventCode.EagerServicesFatalError,
                (int)stage,
                runningTimer.ElapsedMilliseconds());

            // The failure metric carries the time spent before the exception.
            throw Fatality.Finish(e);
        }

        var startTimeToCompletionMs = runningTimer.ElapsedMilliseconds();

        _log.Info(
            $"Finished starting eager {typeof(T).Name} services, spent {startTimeToCompletionMs}ms");

        _recorderModule.GlobalRecorderLogger.LogInstantEventWithDescriptorAndMetric(
            BattlestarEventCode.EagerServicesCompleted,
            (int)stage,
            startTimeToCompletionMs);
    }

    /// <inheritdoc cref="IStageManager.EnsureRunnable" />
    public void EnsureRunnable(bool waitForDispatchCommand = true)
    {
        // Calls made when already Runnable, or after exit has begun, do nothing.
        if (IsRunnable() || IsDisabled)
        {
            return;
        }

        var timeSinceBssStartMs = _bssStartTime.GetTimeSinceStartMs();

        _log.Info($"Entering Runnable after {timeSinceBssStartMs}ms from process start");

        _timerSinceRunnable = _timer.StartTimer();

        _programStagesController.Activate<BssStages.Runnable>();

        // With the default true, services wait for a completed Dispatch; passing false lets the
        // pass below start the Runnable services right away.
        _waitForDispatch.Value = waitForDispatchCommand;

        _crashReporter.UpdateAnnotation(
            "BssProgramStage",
            "Runnable");

        _recorderModule.GlobalRecorderLogger.LogInstantEventWithDescriptorAndMetric(
            BattlestarEventCode.BssStageTransition,
            (int)BssProgramStage.Runnable,
            timeSinceBssStartMs);

        StartApplicableEagerServices();
    }

    private static bool IsRunnable()
    {
        return BssStages.Runnable.Instance.IsActive;
    }

    /// <inheritdoc cref="IStageManager.IsVisible" />
    public bool IsVisible()
    {
        return BssStages.Visible.Instance.IsActive;
    }

    /// <inheritdoc cref="IStageManager.IsEmulatorCompatible" />
    public bool IsEmulatorCompatible()
    {
        return BssStages.EmulatorCompatible.Instance.IsActive;
    }

    /// <inheritdoc cref="IStageManager.IsBackground" />
    public bool IsBackground()
    {
        return IsRunnable() && !IsVisible();
    }

    /// <inheritdoc cref="IStageManager.EnsureVisible" />
    public void EnsureVisible()
    {
        if (IsVisible() || IsDisabled)
        {
            return;
        }

        // Stages cannot be skipped: entering Visible before Runnable throws.
        Require.True(IsRunnable());

        var startDelayMs = _timerSinceRunnable?.ElapsedMilliseconds();

        _log.Info($"Entering Visible after {startDelayMs}ms from entering Runnable");

        _timerSinceVisible = _timer.StartTimer();

        _programStagesController.Activate<BssStages.Visible>();

        _crashReporter.UpdateAnnotation(
            "BssProgramStage",
            "Visible");

        _recorderModule.GlobalRecorderLogger.LogInstantEventWithDescriptorAndMetric(
            BattlestarEventCode.BssStageTransition,
            (int)BssProgramStage.Visible,
            startDelayMs ?? 0);

        StartApplicableEagerServices();
    }

    /// <inheritdoc cref="IStageManager.WaitUntilVisibleAsync" />
    public Task WaitUntilVisibleAsync(CancellationToken cancellationToken)
    {
        // Completes once Visible is activated; the token only cancels the wait and does not affect
        // the stage.
        return BssStages.Visible.Instance.WaitForActivationAsync().WaitAsync(cancellationToken);
    }

    /// <inheritdoc cref="IStageManager.EnsureEmulatorCompatible" />
    public void EnsureEmulatorCompatible()
    {
        if (IsEmulatorCompatible() || IsDisabled)
        {
            return;
        }

        // EmulatorCompatible requires Visible, and through it Runnable.
        Require.True(IsVisible());

        // Delay is measured from entering Visible, and is 0 in the metric if that timer is unset.
        var startDelayMs = _timerSinceVisible?.ElapsedMilliseconds();

        _log.Info($"Entering EmulatorCompatible after {startDelayMs}ms from entering Visible");

        _timerSinceEmulatorCompatible = _timer.StartTimer();

        _programStagesController.Activate<BssStages.EmulatorCompatible>();

        _crashReporter.UpdateAnnotation(
            "BssProgramStage",
            "EmulatorCompatible");

        _recorderModule.GlobalRecorderLogger.LogInstantEventWithDescriptorAndMetric(
            BattlestarEventCode.BssStageTransition,
            (int)BssProgramStage.EmulatorCompatible,
            startDelayMs ?? 0);

        StartApplicableEagerServices();
    }

    /// <inheritdoc cref="IStageManager.WaitUntilEmulatorCompatibleAsync" />
    public Task WaitUntilEmulatorCompatibleAsync(CancellationToken cancellationToken)
    {
        return BssStages.EmulatorCompatible.Instance.WaitForActivationAsync().WaitAsync(cancellationToken);
    }

    /// <summary>
    /// The annotation update runs synchronously, and the returned task is already complete.
    /// </summary>
    private Task UpdateCrashAnnotationStageToShutdownAsync()
    {
        _crashReporter.UpdateAnnotation(
            "BssProgramStage",
            "Shutdown");

        return Task.CompletedTask;
    }

    /// <inheritdoc cref="IStageManager.CurrentStageToEventDescriptor" />
    public BssProgramStage CurrentStageToEventDescriptor()
    {
        // Shutdown takes precedence, and the other stages are checked from latest to earliest;
        // with Runnable and Visible active but not EmulatorCompatible, the result is Visible.
        if (IsDisabled)
        {
            return BssProgramStage.Shutdown;
        }

        if (IsEmulatorCompatible())
        {
            return BssProgramStage.EmulatorCompatible;
        }

        if (IsVisible())
        {
            return BssProgramStage.Visible;
        }

        if (IsRunnable())
        {
            return BssProgramStage.Runnable;
        }
        else
        {
            return BssProgramStage.Init;
        }
    }
}

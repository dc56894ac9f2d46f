/*
 * Keeps the service alive in background mode only as long as needed. When the module becomes
 * active it starts one operation scope, which runs two jobs at once. One job registers a scheduled
 * task that launches the service executable for the current user. The other job exits the app when
 * the UI is not visible, the minimum background time since service start has passed and no
 * background work is ongoing. The test interface waits for that same scope to be invalidated.
 */
#region

using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Launch;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.Util;
using Google.Play.Games.SystemTaskScheduler;
using ExitType = Google.Hpe.Service.Launch.IExitService.ExitType;

#endregion

namespace Google.Hpe.Service.BackgroundWork;

// The background mode manager is responsible for the following:
// 1. Control whether or not libservice should run during the device's background time
// 2. Control how long libservice should run in background
// 3. Start libservice background work
public sealed class BackgroundModeManagementModule : Module<Runnable>,
    IBackgroundModeManagementModuleTestInterface, IBackgroundModeManagementModule
{
    private static readonly Logger _log = Logger.ForEnclosingType();
    /// <summary>
    /// Cap on how long task registration is awaited; past it, the registration only logs a warning
    /// and does not fail the operation.
    /// </summary>
    private static readonly TimeSpan _maxTaskSchedulerWorkTime = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan _defaultMinBackgroundModeLength = TimeSpan.FromMinutes(1);
    private readonly IBackgroundWorkModule _backgroundWorkModule;
    /// <summary>
    /// Counted from _bssStartTime.StartTime, not from when this module became active, so time the
    /// service has already run counts toward it.
    /// </summary>
    private readonly TimeSpan _minBackgroundModeLength;
    private readonly IDelayerLite _delayerLite;
    private readonly IClock _clock;
    private readonly IExitService _exitService;
    private readonly Scope _operationScope;
    private readonly IStageManager _stageManager;
    private readonly ITaskScheduleManager _taskScheduleManager;
    private readonly BssStartTime _bssStartTime;
    private readonly IBattlestarEnvironment _battlestarEnvironment;

    public BackgroundModeManagementModule(ITaskScheduleManager taskScheduleManager,
        IBattlestarEnvironment battlestarEnvironment,
        IBackgroundWorkModule backgroundWorkModule,
        IExitService exitService, BssStartTime bssStartTime, IClock clock, IDelayerLite delayerLite,
        IStageManager stageManager, TimeSpan? minBackgroundModeLength = null)
    {
        _taskScheduleManager = Require.NotNull(taskScheduleManager);
        _battlestarEnvironment = Require.NotNull(battlestarEnvironment);
        _backgroundWorkModule = Require.NotNull(backgroundWorkModule);
        _exitService = Require.NotNull(exitService);
        _bssStartTime = Require.NotNull(bssStartTime);
        _clock = Require.NotNull(clock);
        _delayerLite = Require.NotNull(delayerLite);
        _stageManager = Require.NotNull(stageManager);
        _minBackgroundModeLength = minBackgroundModeLength ?? _defaultMinBackgroundModeLength;
        // The returned scope is stored so WaitUntilOperationCompletedAsync can await its
        // invalidation; OperateAsync receives that scope's cancellation token.
        _operationScope = WhenActive()
            .AsyncCall(OperateAsync);
    }

    Task IBackgroundModeManagementModuleTestInterface.WaitUntilOperationCompletedAsync()
    {
        return _operationScope.WaitForInvalidationAsync();
    }

    private Task OperateAsync(CancellationToken ct)
    {
        // Both jobs start together, so a slow task scheduler never delays the auto-exit check and
        // vice versa.
        return Tasks.WhenAllCompletedOrAnyFaulted(UpdateBackgroundTaskAsync(ct),
            ExitServiceWhenNecessaryAsync(ct));
    }

    private async Task UpdateBackgroundTaskAsync(CancellationToken ct)
    {
        // Outside SxSU mode the path depends on the process's current directory, and GetFullPath
        // below turns it into an absolute path for the scheduler.
        var exePath = _battlestarEnvironment.IsInstalledInSxsuMode
            ? _battlestarEnvironment.BootstrapperExePath
            : Path.Combine(Environment.CurrentDirectory, "service.exe");

        if (!await _taskScheduleManager.CreateOrUpdateTaskAsync(
                    Environment.UserName,
                    Path.GetFullPath(exePath))
                .CompletesWithinAsync(_maxTaskSchedulerWorkTime, ct))
        {
            _log.Warn("Creating the background task timed out.");
        }
        else
        {
            _log.Info("Creating background task completed successfully.");
        }
    }

    private async Task ExitServiceWhenNecessaryAsync(CancellationToken ct)
    {
        // Whichever finishes first ends the wait; the other task is left running and is not
        // cancelled here.
        await Task.WhenAny(
            _stageManager.WaitUntilVisibleAsync(ct),
            WaitUntilMinBackgroundModeLengthElapsedAndBackgroundWorkClearedAsync(ct)
        );

        // WhenAny also returns when the visibility wait wins or when cancellation ends a task, so
        // both conditions are checked again before exiting.
        if (ct.IsCancellationRequested || _stageManager.IsVisible())
        {
            return;
        }

        _log.Info("Exiting the service since no background work is ongoing.");
        _exitService.ExitApp(ExitType.NormalExit, ServiceExitReason.BackgroundTaskAutoExit);
    }

    private async Task WaitUntilMinBackgroundModeLengthElapsedAndBackgroundWorkClearedAsync(
        CancellationToken ct)
    {
        // Example: start 10:00:00, minimum 1 minute, now 10:00:20 gives 40 s, so it waits 40 s. At
        // 10:01:30 the value is negative and the delay is skipped.
        var durationUntilMinBackgroundTimePeriodIsMet = _bssStartTime.StartTime +
                                                        _minBackgroundModeLength - _clock.Now;

        // Wait until minimum background time period is met
        if (durationUntilMinBackgroundTimePeriodIsMet > TimeSpan.Zero)
        {
            await _delayerLite.Delay(durationUntilMinBackgroundTimePeriodIsMet, ct).ConfigureAwait(false);
        }

        // Wait until background work are all completed
        await _backgroundWorkModule.ObservableBackgroundWorkState
            .WaitUntil(s => !s.IsBackgroundWorkOngoing, ct)
            .ConfigureAwait(false);
    }
}

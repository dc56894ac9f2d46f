/*
 * Keeps the crash handler running and records crash database counts while the module is alive. The
 * constructor wraps CheckHandlerAndLogMetrics in one scheduler and fires it at once. Each run
 * reschedules itself 13 minutes ahead, so the scheduler is the only loop. One background task
 * pulls the next run to 5 seconds ahead when the emulator starts stopping. Another unschedules the
 * pending run when the shutdown token is cancelled.
 */
namespace Google.Hpe.Service.CrashUploader;

using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using global::Google.Play.Games.DIUtils;
using global::Google.Play.Games.CrashReport;
using global::Google.Play.Games.Logging;
using global::Google.Play.Games.Metrics;
using global::Google.Play.Games.Observables;
using global::Google.Play.Games.Service.CrashUploader.Api;
using global::Google.Play.Games.Service.Recorder.API;
using global::Google.Hpe.Scoping;
using global::Google.Hpe.Scoping.BssStages;
using global::Google.Hpe.Service.KiwiEmulator;
using global::Google.Hpe.Utils;
using global::Google.Hpe.Utils.Timing;

public class CrashReportWatcher : Module<Runnable>
{
    private static readonly TimeSpan _uploadCrashMetricsInterval = TimeSpan.FromMinutes(13);
    /// <summary>
    /// Delay used instead of the full interval once the emulator enters its stopping state, so a
    /// check runs soon after stopping begins.
    /// </summary>
    private static readonly TimeSpan _kiwiStoppingUploadCrashesDelay = TimeSpan.FromSeconds(5);

    private static readonly Logger _log = Logger.ForEnclosingType();

    private readonly IResolvable<IKiwiEmulatorModule> _kiwiEmulatorModule;
    private readonly IEventScheduler _logCrashMetricsScheduler;
    private readonly IRecorderLogger _recorderLogger;
    private readonly ICrashReportConfigProvider _crashReportConfigProvider;
    private readonly IBssCrashReporter _crashReporter;

    public CrashReportWatcher(
        IBssCrashReporter crashReporter,
        IResolvable<IKiwiEmulatorModule> kiwiEmulatorModule,
        IEventSchedulerFactory eventSchedulerFactory,
        IRecorderModule recorderModuleRef,
        ICrashReportConfigProvider crashReportConfigProvider)
    {
        _kiwiEmulatorModule = kiwiEmulatorModule.NotNull();
        _logCrashMetricsScheduler = eventSchedulerFactory.NotNull().Create(CheckHandlerAndLogMetrics);
        _recorderLogger = recorderModuleRef.NotNull().GlobalRecorderLogger;
        _crashReportConfigProvider = crashReportConfigProvider.NotNull();
        _crashReporter = crashReporter.NotNull();

        // The first check runs without delay; the two tasks below are started and never awaited,
        // so their exceptions are not observed here.
        _logCrashMetricsScheduler.RescheduleEvent(TimeSpan.Zero, allowEarlierOnly: false);
        _ = ObserveKiwiEmulatorStoppingAsync();
        _ = UnscheduleLogCrashMetricsSchedulerOnShutdownAsync();
    }

    private async Task ObserveKiwiEmulatorStoppingAsync()
    {
        var kiwiEmulatorModule = await ResolveAsync<IKiwiEmulatorModule, EmulatorCompatible>(
            _kiwiEmulatorModule, _kiwiEmulatorModule);

        // Each item pairs the previous and current IsStopping value; only a false-to-true change
        // reschedules, so repeated stopping states do not keep pushing the run back.
        await foreach (var (wasStopping, isStopping) in kiwiEmulatorModule.ObservableKiwiEmulatorState.AllChangesOfAsync(
            s => s.IsStopping(), ModuleShutdownToken))
        {
            if (isStopping && !wasStopping)
            {
                _logCrashMetricsScheduler.RescheduleEvent(_kiwiStoppingUploadCrashesDelay, allowEarlierOnly: false);
            }
        }
    }

    private async Task UnscheduleLogCrashMetricsSchedulerOnShutdownAsync()
    {
        try
        {
            // This only waits for cancellation: on shutdown the delay throws, and finally removes
            // the pending check; the early return in CheckHandlerAndLogMetrics covers a run
            // already under way.
            await Task.Delay(Timeout.InfiniteTimeSpan, ModuleShutdownToken);
        }
        finally
        {
            _logCrashMetricsScheduler.Unschedule();
        }
    }

    private void CheckHandlerAndLogMetrics()
    {
        if (ModuleShutdownToken.IsCancellationRequested)
        {
            return;
        }

        // With no crash handler directory, the relaunch check and the stats are skipped, but the
        // next run is still scheduled below.
        if (Directory.Exists(_crashReportConfigProvider.GetCrashPadDirectory()))
        {
            _crashReporter.CheckAndRelaunchCrashpadHandler();
            LogCrashReportStats();
        }

        _logCrashMetricsScheduler.RescheduleEvent(_uploadCrashMetricsInterval, allowEarlierOnly: false);
    }

    private void LogCrashReportStats()
    {
        // A null status means no database stats, so nothing is logged or recorded.
        if (_crashReporter.DumpStatus() is not { } databaseStats)
        {
            return;
        }

        _log.Debug(
            $"Crashpad database pending={databaseStats.NumPending} uploaded={databaseStats.NumUploaded}",
            $"skipped={databaseStats.NumSkipped}");
        // Each count is sent as its own instant event, so pending=3, uploaded=10, skipped=1 gives
        // three events with those values.
        _recorderLogger.LogInstantEventWithMetric(
            BattlestarEventCode.CrashReportNumPending, databaseStats.NumPending);
        _recorderLogger.LogInstantEventWithMetric(
            BattlestarEventCode.CrashReportNumUploaded, databaseStats.NumUploaded);
        _recorderLogger.LogInstantEventWithMetric(
            BattlestarEventCode.CrashReportNumSkipped, databaseStats.NumSkipped);        
    }
}

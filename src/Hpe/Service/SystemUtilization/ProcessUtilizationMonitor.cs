using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Service.Properties;
using Google.Hpe.Service.Runtime;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.CrashUploader.Api;
using Google.Play.Games.Service.HardwareInfo.API;

namespace Google.Hpe.Service.SystemUtilization;

/// <summary>
/// Samples the emulator (KiwiVM) process on a background loop: its processor use since the last
/// sample, as percent of all logical processors, and its working set, as percent of the installed
/// memory, are recorded; the working set in MB is also kept as a crash annotation. The loop stops when
/// the VM is about to be stopped or the monitor is disposed.
/// </summary>
internal sealed class ProcessUtilizationMonitor : ISystemUsageMonitor
{
    internal const string MemoryAnnotation = "kiwi_process_memory_mb";
    private const long BytesPerMegabyte = 1024 * 1024;
    private static readonly Logger _log = Logger.ForEnclosingType();
    private static readonly TimeSpan _defaultMonitorDelay = TimeSpan.FromSeconds(30);

    private readonly IRecorderLogger _recorderLogger;
    private readonly IHardwareInfoModule _hardwareInfoModule;
    private readonly IBssCrashReporter _crashReporter;
    private readonly ProcessPidVerifier _pidVerifier;
    private readonly Action<ISystemUsageMonitor>? _unregisterCallback;
    private readonly string _emulatorExecutable =
        Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, EmulatorSettings.Default.EmulatorExecutable));
    private CancellationTokenSource? _loopCancellation;

    public ProcessUtilizationMonitor(IRecorderLogger recorderLogger, IHardwareInfoModule hardwareInfoModule,
        IBssCrashReporter crashReporter, ProcessPidVerifier pidVerifier,
        Action<ISystemUsageMonitor>? unregisterCallback = null)
    {
        _recorderLogger = recorderLogger.NotNull();
        _hardwareInfoModule = hardwareInfoModule.NotNull();
        _crashReporter = crashReporter.NotNull();
        _pidVerifier = pidVerifier.NotNull();
        _unregisterCallback = unregisterCallback;
    }

    /// <summary>
    /// Starts the loop with <paramref name="monitorInterval"/> between samples; a running loop is
    /// replaced, so a new interval takes effect.
    /// </summary>
    public bool Start(TimeSpan? monitorInterval = null)
    {
        var cancellation = new CancellationTokenSource();
        Interlocked.Exchange(ref _loopCancellation, cancellation)?.Cancel();
        var interval = monitorInterval is { } requested && requested > TimeSpan.Zero ? requested : _defaultMonitorDelay;
        _ = Task.Run(() => MonitorAsync(interval, cancellation.Token), cancellation.Token);
        _log.Info($"Process utilization monitoring started, every {interval}");
        return true;
    }

    public void HandleLifecycleStage(RuntimeModuleState.Types.LifecycleStage lifecycleStage)
    {
        if (lifecycleStage == RuntimeModuleState.Types.LifecycleStage.ShuttingDown)
        {
            Stop();
        }
    }

    public void Dispose()
    {
        Stop();
        _unregisterCallback?.Invoke(this);
    }

    private void Stop() => Interlocked.Exchange(ref _loopCancellation, null)?.Cancel();

    private async Task MonitorAsync(TimeSpan interval, CancellationToken token)
    {
        var installedMemoryBytes = (await _hardwareInfoModule.GetMemoryEntriesAsync(token))
            .Aggregate(0UL, (sum, entry) => sum + entry.CapacityBytes);
        // The processor time each process had used at the last sample, by process id.
        var lastProcessorTimes = new Dictionary<int, (TimeSpan ProcessorTime, DateTime SampledAt)>();
        while (!token.IsCancellationRequested)
        {
            try
            {
                foreach (var pid in _pidVerifier.FindProcessIds(_emulatorExecutable))
                {
                    using var process = Process.GetProcessById(pid);
                    var now = DateTime.UtcNow;
                    var processorTime = process.TotalProcessorTime;
                    if (lastProcessorTimes.TryGetValue(pid, out var last) && now > last.SampledAt)
                    {
                        var cpuPercent = (processorTime - last.ProcessorTime).TotalMilliseconds * 100 /
                                         ((now - last.SampledAt).TotalMilliseconds * Environment.ProcessorCount);
                        _recorderLogger.LogInstantEventWithMetric(BattlestarEventCode.KiwiProcessCpuUsage,
                            (long)Math.Round(cpuPercent));
                    }

                    lastProcessorTimes[pid] = (processorTime, now);
                    var workingSet = process.WorkingSet64;
                    _crashReporter.UpdateAnnotation(MemoryAnnotation, (workingSet / BytesPerMegabyte).ToString());
                    if (installedMemoryBytes > 0)
                    {
                        _recorderLogger.LogInstantEventWithMetric(BattlestarEventCode.KiwiProcessMemoryUsage,
                            (long)Math.Round(workingSet * 100.0 / installedMemoryBytes));
                    }
                }
            }
            catch (Exception e) when (e is ArgumentException or InvalidOperationException)
            {
                // The process ended between finding and reading it; the next sample starts over.
                lastProcessorTimes.Clear();
            }

            try
            {
                await Task.Delay(interval, token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        _log.Info("Process utilization monitoring stopped.");
    }
}

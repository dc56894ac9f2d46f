using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Service.Runtime;
using Google.Hpe.Service.Util;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.Recorder.API;

namespace Google.Hpe.Service.SystemUtilization;

/// <summary>
/// Samples the host from the start of the program on: the memory in use, as percent of the physical
/// memory, and the free space of the drive holding the program's data, in MB, are recorded every
/// <see cref="SampleInterval"/>. Sampling stops when the program shuts down, starts again with
/// the next lifecycle stage, and ends when the monitor is disposed.
/// </summary>
public sealed class SystemUtilizationMonitor : ISystemUtilizationMonitor
{
    internal static readonly TimeSpan SampleInterval = TimeSpan.FromMinutes(10);
    private const long BytesPerMegabyte = 1024 * 1024;
    private static readonly Logger _log = Logger.ForEnclosingType();

    private readonly IRecorderModule _recorderModule;
    private readonly IBattlestarEnvironment _battlestarEnvironment;
    private CancellationTokenSource? _loopCancellation;
    private bool _isDisposed;

    public SystemUtilizationMonitor(IRecorderModule recorderModule, IBattlestarEnvironment battlestarEnvironment)
    {
        _recorderModule = recorderModule.NotNull();
        _battlestarEnvironment = battlestarEnvironment.NotNull();
    }

    public void Start()
    {
        lock (this)
        {
            if (_isDisposed || _loopCancellation != null)
            {
                return;
            }

            var cancellation = new CancellationTokenSource();
            _loopCancellation = cancellation;
            _ = Task.Run(() => SampleAsync(cancellation.Token), cancellation.Token);
        }
    }

    public void HandleLifecycleStage(RuntimeModuleState.Types.LifecycleStage lifecycleStage)
    {
        if (lifecycleStage == RuntimeModuleState.Types.LifecycleStage.ShuttingDown)
        {
            Stop();
        }
        else
        {
            Start();
        }
    }

    public void Dispose()
    {
        lock (this)
        {
            _isDisposed = true;
        }

        Stop();
    }

    private void Stop()
    {
        lock (this)
        {
            _loopCancellation?.Cancel();
            _loopCancellation = null;
        }
    }

    private async Task SampleAsync(CancellationToken token)
    {
        var recorderLogger = _recorderModule.GlobalRecorderLogger;
        while (!token.IsCancellationRequested)
        {
            try
            {
                var memory = GC.GetGCMemoryInfo();
                if (memory.TotalAvailableMemoryBytes > 0)
                {
                    recorderLogger.LogInstantEventWithMetric(BattlestarEventCode.HostMemoryLoad,
                        memory.MemoryLoadBytes * 100 / memory.TotalAvailableMemoryBytes);
                }

                var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(_battlestarEnvironment.LocalAppDataDir))!);
                recorderLogger.LogInstantEventWithMetric(BattlestarEventCode.HostFreeDiskSpace,
                    drive.AvailableFreeSpace / BytesPerMegabyte);
            }
            catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException)
            {
                _log.Warn($"Can't read the free disk space: {e.Message}");
            }

            try
            {
                await Task.Delay(SampleInterval, token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }
}

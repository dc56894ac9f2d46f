/*
 * Runs a heartbeat monitor inside a scope of this module. When the service is eagerly started, a
 * scope is created from WhenActive() whose provider builds a monitor on the thread pool from the
 * recorder's global logger and starts it. The scope is disposed on invalidation. A failure to
 * create or start the monitor is logged and yields a null monitor instead of an exception.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Launch;
using Google.Hpe.Service.Util;
using Google.Hpe.Utils;
using Google.Hpe.Utils.SystemNative;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.Recorder.API;
using Logger = Google.Play.Games.Logging.Logger;

namespace Google.Hpe.Service
{
  public class HeartbeatMonitorModule : Module<Runnable>, IHeartbeatMonitorModule, IEagerService<Runnable>
  {
    private static readonly Logger _log = Logger.ForEnclosingType();

    private readonly IRecorderModule _recorderModule;
    private readonly Func<IRecorderLogger, IHeartbeatMonitor> _heartbeatMonitorFactory;
    private Scope? _monitorScope = null;

    public HeartbeatMonitorModule(
        IRecorderModule recorderModule, IEventSchedulerFactory eventSchedulerFactory,
        IKernel32NativeMethods kernel32NativeMethods)
        : this(recorderModule,
            recorder =>
                new HeartbeatMonitor(
                    recorder,
                    kernel32NativeMethods.GetTickCount64,
                    eventSchedulerFactory))
    {
    }

    internal HeartbeatMonitorModule(
        IRecorderModule recorderModule,
        Func<IRecorderLogger, IHeartbeatMonitor> heartbeatMonitorFactory)
    {
      _recorderModule = Require.NotNull(recorderModule);
      _heartbeatMonitorFactory =
          Require.NotNull(heartbeatMonitorFactory);
    }

    void IEagerService<Runnable>.Start()
    {
      // The activation task is discarded, so Start returns without waiting for the monitor.
      _ = StartMonitoringAsync();
    }

    internal Task StartMonitoringAsync()
    {
      // The scope is created only on the first call; later calls wait on the same scope's
      // activation.
      if (_monitorScope == null)
      {
        _monitorScope = WhenActive()
            .AsyncProvide(
                new ScopedAsyncProvider<IHeartbeatMonitor>(CreateAndStartMonitorAsync))
            .DisposeOnInvalidated();
      }
      return _monitorScope.WaitForActivationAsync();
    }

    private Task<IHeartbeatMonitor> CreateAndStartMonitorAsync(CancellationToken ct)
    {
      return Task.Run(() =>
      {
        try
        {
          IHeartbeatMonitor monitor =
              _heartbeatMonitorFactory(_recorderModule.GlobalRecorderLogger);
          monitor.Start();
          return monitor;
        }
        catch
        {
          _log.Info("unable to start heartbeat monitor.");
          return null;
        }
      }, ct);
    }
  }
}

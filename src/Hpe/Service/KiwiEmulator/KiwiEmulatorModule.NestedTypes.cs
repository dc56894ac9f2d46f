using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Google.Hpe.Service.Adb;
using Google.Hpe.Service.KiwiEmulator.Utils;
using Google.Hpe.Service.KiwiEmulator.Vm;
using Google.Hpe.Service.SystemSettings;
using Google.Hpe.Service.SystemCompatibility;
using Google.Hpe.Service.Util;
using Google.Hpe.Service.UserSettings;
using Google.Hpe.Service.RuntimeSettings;
using Google.Hpe.Service.BsTrace;
using Google.Hpe.HardwareInfo;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.AndroidUsers;
using Google.Play.Games.Service.Emulator;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Utils;

namespace Google.Hpe.Service.KiwiEmulator
{
  public sealed partial class KiwiEmulatorModule :
      Module<EmulatorCompatible>,
      IKiwiEmulatorModuleTestInterface,
      IKiwiEmulatorRequestController,
      IKiwiEmulatorScopedController
  {
    /// <summary>
    /// Factory for IAndroidBootMonitors.
    /// </summary>
    private sealed class AndroidBootMonitorFactoryImpl :
        IAndroidBootMonitorFactory
    {
      /// <inheritdoc/> 
      IAndroidBootMonitor IAndroidBootMonitorFactory.CreateBootMonitor(
          string logFile,
          IList<string> bootFailureLogPatternsNeedingWipe,
          IList<ValueTuple<string, int>> bootProgressLogPatterns)
      {
          return new AndroidBootMonitor(
              logFile, bootFailureLogPatternsNeedingWipe, bootProgressLogPatterns);
      }
    }

    /// <summary>
    /// Factory for IFileSystemWatchers.
    /// </summary>
    private sealed class AndroidLogWatcherFactoryImpl : IAndroidLogWatcherFactory
    {
        IFileSystemWatcherWrapper IAndroidLogWatcherFactory.CreateLogWatcher(
                string logFile)
        {
            string parentDir = Path.GetDirectoryName(logFile);
            string logFileName = Path.GetFileName(logFile);
            // The watcher watches the parent directory and filters on the bare file name. An input
            // without a directory or without a file name fails in Require.NotEmpty, because
            // FileSystemWatcher cannot watch an empty path.
            return new FileSystemWatcherWrapper(new FileSystemWatcher(
                    path: Require.NotEmpty(parentDir),
                    filter: Require.NotEmpty(logFileName)))
            {
                // LastWrite and LastAccess are included alongside FileName, so appends to an
                // existing log can be seen as well as its creation.
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.LastAccess,
                EnableRaisingEvents = true,
            };
        }
    }

    private partial struct DeveloperState : IEquatable<DeveloperState>
    {
      public override int GetHashCode()
      {
            // The state hash is multiplied by a fixed odd constant before the flag is added, so
            // that swapped values do not give equal hashes.
            return EqualityComparer<V1.DeveloperModeState>.Default.GetHashCode(DevState) * -1521134295 +
                EqualityComparer<bool>.Default.GetHashCode(IsGuestConnected);
      }

      public override bool Equals(object? obj)
      {
            return obj is DeveloperState state && Equals(state);
      }

      public readonly bool Equals(DeveloperState other)
      {
            // Equality must agree with GetHashCode: both compare exactly DevState and
            // IsGuestConnected.
            return EqualityComparer<V1.DeveloperModeState>.Default.Equals(DevState, other.DevState) &&
                   IsGuestConnected == other.IsGuestConnected;
      }

      public readonly void Deconstruct(out V1.DeveloperModeState DevState, out bool IsGuestConnected)
      {
            DevState = this.DevState;
            IsGuestConnected = this.IsGuestConnected;
      }
    }

    /// <summary>
    /// Wrapper for System.IO.FileSystemWatcher that implements IFileSystemWatcherWrapper
    /// </summary>
    private sealed class FileSystemWatcherWrapper : IFileSystemWatcherWrapper
    {
      private readonly FileSystemWatcher _watcher;

      /// <summary>
      /// Only Created is passed through. Subscribers are attached directly to the wrapped watcher,
      /// so Dispose also stops their events.
      /// </summary>
      public event FileSystemEventHandler Created
      {
        add => _watcher.Created += value;
        remove => _watcher.Created -= value;
      }

      public FileSystemWatcherWrapper(FileSystemWatcher watcher)
      {
        _watcher = watcher;
      }

      public NotifyFilters NotifyFilter
      {
        set => _watcher.NotifyFilter = value;
      }

      public bool EnableRaisingEvents
      {
        set => _watcher.EnableRaisingEvents = value;
      }

      public void Dispose()
      {
        _watcher.Dispose();
      }
    }

    /// <summary>
    /// System health reporter extracts the logic to periodically send the system health request and track the consecutive missing
    /// reports for logging purposes. The failed handler is called if sending the system health request fails and the limit reach handler is
    /// called when the number of missing report exceeds the defined limit.
    /// </summary>
    private class SystemHealthReporter
    {
      private readonly Func<Task<bool>> _sendSystemHealthRequestAsync;
      private readonly IEventScheduler _systemHealthReportScheduler;
      private readonly IRecorderLogger _recorderLogger;
      private readonly BattlestarEventCode _sendRequestEventCode;
      private readonly BattlestarEventCode _failedRequestEventCode;

      private AtomicInteger _numConsecutiveMissingReports;

      public event EventHandler? MissingSystemHealthReportLimitReached;

      public event EventHandler? FailedToSendSystemHealthRequest;

      public SystemHealthReporter(
          IEventSchedulerFactory createEventScheduler,
          Func<Task<bool>> sendSystemHealthRequestAsync,
          IRecorderLogger recorderLogger,
          BattlestarEventCode sendRequestEventCode,
          BattlestarEventCode failedRequestEventCode)
      {
        _sendSystemHealthRequestAsync = sendSystemHealthRequestAsync;
        _systemHealthReportScheduler = createEventScheduler.Create(SendSystemHealthRequest);
        _recorderLogger = recorderLogger;
        _sendRequestEventCode = sendRequestEventCode;
        _failedRequestEventCode = failedRequestEventCode;
        _numConsecutiveMissingReports = new AtomicInteger();
      }

      /// <summary>
      /// Gets or sets the consecutive missing report counter. Setting the value will replace its value 
      /// atomically. 
      /// </summary>
      public int NumConsecutiveMissingReports
      {
        get => _numConsecutiveMissingReports.Value;
        set => _numConsecutiveMissingReports.Value = value;
      }

      /// <summary>
      /// Gets the report delay.
      /// </summary>
      public TimeSpan SystemHealthReportDelay { get; init; }

      /// <summary>
      /// Gets the missing system health report limit.
      /// </summary>
      public int MissingSystemHealthReportLimit { get; init; }

      /// <summary>
      /// Starts the system health report scheduler pipeline.
      /// </summary>
      public void Start()
      {
        // Start runs the first request right away instead of waiting one delay; each run then
        // schedules the next one itself.
        BackgroundOperations.Add(DoRequestSystemHealthReportAsync());
      }

      /// <summary>
      /// Stop the system health report scheduler pipeline.
      /// </summary>
      public void Stop()
      {
        // The event is unscheduled before the counter is cleared. A run already in flight can
        // still increment it once after Stop.
        _systemHealthReportScheduler.Unschedule();
        _numConsecutiveMissingReports.Value = 0;
      }

      private void SendSystemHealthRequest()
      {
        BackgroundOperations.Add(DoRequestSystemHealthReportAsync());
      }

      private async Task DoRequestSystemHealthReportAsync()
      {
        // The next tick is scheduled before this send runs, so a slow or hung send never stops
        // later attempts from being scheduled.
        _systemHealthReportScheduler.RescheduleEvent(SystemHealthReportDelay, false);
        // The counter is bumped before sending and never reset on a successful send in this code,
        // so it only goes back to zero through Stop or the public setter. Whoever sees a report
        // arrive is expected to clear it.
        int currentNumConsecutiveMissingReports = _numConsecutiveMissingReports.IncrementAndGet();
        // With a limit of 3, ticks one to three still send requests, and the fourth tick without a
        // reset raises the limit event instead of sending.
        if (currentNumConsecutiveMissingReports > MissingSystemHealthReportLimit)
        {
          MissingSystemHealthReportLimitReached?.Invoke(this, EventArgs.Empty);
        }
        else
        {
          // The descriptor is the number of reports already missing before this attempt, so the
          // first send after a reset logs 0.
          _recorderLogger.LogInstantEventWithDescriptor(
            _sendRequestEventCode,
            currentNumConsecutiveMissingReports - 1);

          // A false result raises FailedToSendSystemHealthRequest but leaves the counter raised,
          // so repeated failures still move toward the limit.
          if (!await _sendSystemHealthRequestAsync())
          {
            _recorderLogger.LogInstantEventWithDescriptor(
              _failedRequestEventCode,
              currentNumConsecutiveMissingReports - 1);

            FailedToSendSystemHealthRequest?.Invoke(this, EventArgs.Empty);
          }
        }
      }
    }

    private class KiwiEmulatorCreationScope : Scope
    {
      private readonly KiwiEmulatorModule _owner;

      public KiwiEmulatorCreationScope(KiwiEmulatorModule owner) : base(null)
      {
        _owner = owner;
      }

      /// <inheritdoc/>
      protected override async Task OnActivatingAsync()
      {
        // Crash dumps from an earlier blue screen are reported before the emulator is created, so
        // that work is not competing with a new virtual machine.
        Task? reportCrashDumpsTask = _owner._blueScreenMonitoringModule?.ReportCrashDumpsTask;
        if (reportCrashDumpsTask != null)
        {
          await reportCrashDumpsTask;
        }

        // Each group of guardians is awaited before the next is added, so the recorder and
        // phenotype dependencies are ready before hardware, settings and hypervisor are requested.
        var (recorderState, phenotype, flags) = await AddGuardiansAsync(
            _owner._recorderModule.RecorderState,
            _owner._phenotypeModule.Controller,
            _owner._phenotypeModule.FlagsController);

        var (hardwareProvider, settings, hypervisor) = await AddGuardiansAsync(
            _owner._systemSettingsModule.HardwareProvider,
            _owner._userSettingsModule.Controller,
            _owner._hypervisorModule.Controller);

        // Creation waits until the compatibility scope is active. If that scope is invalidated,
        // this scope is invalidated along with it.
        await AddGuardiansAsync(_owner._systemCompatibilityModule.SystemCompatibleScope);

        // The emulator is hosted in this scope, so its lifetime ends when any guardian above is
        // invalidated.
        Host(_owner.CreateKiwiEmulator(
            recorderState,
            phenotype,
            flags,
            hardwareProvider,
            settings,
            hypervisor));
      }

      /// <inheritdoc/>
      protected override Task OnInvalidatedAsync(Task dependentInvalidationTask)
      {
        // The dependent invalidation task is not awaited here; only the module's own emulator
        // teardown is returned.
        return _owner.InvalidateKiwiEmulatorAsync();
      }
    }
  }
}

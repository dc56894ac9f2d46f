/*
 * Creates disk-usage and process-utilization monitors and tracks the live ones in a set guarded by
 * a lock. Each monitor receives UnregisterMonitor as a callback so that it can remove itself from
 * the set. Lifecycle stages are broadcast to every tracked monitor, and Dispose empties the set
 * and disposes each monitor. Both of these work on a snapshot taken under the lock and call the
 * monitors after releasing it.
 */
using System.Collections.Generic;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.CrashUploader.Api;
using Google.Play.Games.Service.HardwareInfo;
using Google.Play.Games.Service.HardwareInfo.API;
using Google.Play.Games.Service.Recorder.API;
using Google.Hpe.Scoping;
using Google.Hpe.Utils;
using static Google.Hpe.Service.Runtime.RuntimeModuleState.Types;

namespace Google.Hpe.Service.SystemUtilization
{
    public class SystemUtilizationController : ScopeHosted, ISystemUtilizationController, ISystemUtilizationControllerTestInterface
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly IRecorderLogger _recorderLogger;
        private readonly IHardwareInfoModule _hardwareInfoModule;
        private readonly IBssCrashReporter _crashReporter;
        private readonly ProcessPidVerifier _pidVerifier;

        /// <summary>
        /// Shared by the create methods, UnregisterMonitor, the broadcast, Dispose and the test
        /// count; every access takes the lock on this set. Removing a monitor that is already gone
        /// is a no-op.
        /// </summary>
        private readonly HashSet<ISystemUsageMonitor> _activeMonitors = new();

        internal SystemUtilizationController(IRecorderLogger recorderLogger, IHardwareInfoModule hardwareInfoModule, IBssCrashReporter crashReporter,
                                             ProcessPidVerifier pidVerifier)
        {
            _recorderLogger = Require.NotNull(recorderLogger);
            _hardwareInfoModule = Require.NotNull(hardwareInfoModule);
            _crashReporter = Require.NotNull(crashReporter);
            _pidVerifier = Require.NotNull(pidVerifier);
        }

        public ISystemUsageMonitor CreateDiskMonitor(DiskArtifactType type, string path)
        {
            _log.Info($"Creating new disk usage monitor {path}");
            
            // The monitor is built before the lock is taken and registered under it.
            // UnregisterMonitor is passed in so the monitor can remove itself later.
            var newMonitor = new DiskUsageMonitor(path, type, _recorderLogger, UnregisterMonitor);
            using (Lock.On(_activeMonitors))
            {
                _activeMonitors.Add(newMonitor);
            }

            return newMonitor;
        }

        public ISystemUsageMonitor CreateProcessMonitor()
        {
            // Same registration pattern as for disk monitors. The monitor receives the recorder,
            // hardware info, crash reporter and pid verifier that this controller holds.
            var newMonitor = new ProcessUtilizationMonitor(_recorderLogger, _hardwareInfoModule, _crashReporter, _pidVerifier,
                UnregisterMonitor);
            using (Lock.On(_activeMonitors))
            {
                _activeMonitors.Add(newMonitor);
            }

            return newMonitor;
        }

        /// <summary>
        /// Callback handed to each monitor. The broadcast and Dispose release the lock before
        /// calling monitors, so a monitor that unregisters during those calls does not wait on a
        /// lock its caller is holding.
        /// </summary>
        private void UnregisterMonitor(ISystemUsageMonitor monitor)
        {
            using (Lock.On(_activeMonitors))
            {
                _activeMonitors.Remove(monitor);   
            }
        }

        public void HandleLifecycleStage(LifecycleStage lifecycleStage)
        {
            // Take copy of active monitors so we can notify them without needing to deregister from main controller
            // while recursing through active monitors list.
            List<ISystemUsageMonitor> allMonitors;
            using (Lock.On(_activeMonitors))
            {
                // A monitor created after this snapshot is taken does not receive this stage.
                allMonitors = new List<ISystemUsageMonitor>(_activeMonitors);
            }

            foreach (var monitor in allMonitors)
            {
                monitor.HandleLifecycleStage(lifecycleStage);
            }
        }

        public void Dispose()
        {
            List<ISystemUsageMonitor> allMonitors;
            using (Lock.On(_activeMonitors))
            {
                allMonitors = new List<ISystemUsageMonitor>(_activeMonitors);
                // The set is cleared before any monitor is disposed, so monitors that call
                // UnregisterMonitor while being disposed find nothing to remove.
                _activeMonitors.Clear();
            }

            foreach (var monitor in allMonitors)
            {
                monitor.Dispose();
            }
        }

        /// <summary>
        /// An explicit interface member, so the count is reachable only through
        /// ISystemUtilizationControllerTestInterface; it is read under the same lock.
        /// </summary>
        int ISystemUtilizationControllerTestInterface.ActiveMonitorsCount
        {
            get
            {
                using (Lock.On(_activeMonitors))
                {
                    return _activeMonitors.Count;
                }
            }
        }
    }
}

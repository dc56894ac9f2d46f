/*
 * Reports signs of abnormal shutdowns from earlier runs and marks the current run so later runs
 * can do the same. At startup it first looks for service and emulator lockfiles left behind and
 * records an event for each one found. Only then does it create this run's service lockfile. A
 * background task then compares the kernel memory dump file and the minidump directory against the
 * previous run's time, recording new ones together with the lockfile findings. The emulator
 * lockfile is created and disposed as the emulator's running state changes. ReportCrashDumpsTask
 * completes once the dump check ends.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Launch;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.DataStore;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.Recorder.API;
using IKiwiEmulatorModule = Google.Hpe.Service.KiwiEmulator.IKiwiEmulatorModule;
using KiwiEmulatorState = Google.Hpe.Service.KiwiEmulator.KiwiEmulatorState;

namespace Google.Hpe.Service.BlueScreenMonitoring
{
    /// <summary>
    ///     BlueScreenMonitoringModule is responsible for detecting and reporting crashes due to blue
    ///     screens or other unexpected shutdowns of the system. At startup, it reports any files left
    ///     behind by the Windows kernel to indicate kernel crashes. Lockfiles are used to detect
    ///     process crashes and forced shutdowns: each monitored process creates a lockfile in a known
    ///     location, so its abnormal end can be inferred from the file's presence at the next startup.
    /// </summary>
    public class BlueScreenMonitoringModule : Module<Runnable>, IBlueScreenMonitoringModule, IEagerService<Runnable>
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        /// <summary>
        /// File name under LocalAppDataDir; finding it at startup means the previous service run
        /// never closed its lockfile stream.
        /// </summary>
        internal const string ServiceCrashLockfile = "gpg_active";
        public const string EmulatorCrashLockfile = "gpg_emu_active";
        /// <summary>
        /// Both dump paths hold environment variables and are expanded each time the dumps are
        /// checked.
        /// </summary>
        private const string DefaultKernelDumpPath = @"%SystemRoot%\Memory.dmp";
        private const string DefaultMinidumpPath = @"%SystemRoot%\Minidump";

        private readonly IRecorderLogger _recorderLogger;
        private readonly IDataStore _dataStore;
        private readonly IIoOperations _ioOperations;
        private readonly IBattlestarEnvironment _battlestarEnvironment;

        /// <summary>
        /// Held open for the life of the module; the stream is opened with
        /// FileOptions.DeleteOnClose, so the file only remains if the stream is never closed.
        /// </summary>
        private Stream _serviceLockfile;
        /// <summary>
        /// Set and cleared through GetAndSet and Value, so emulator state changes exchange the
        /// stream as one step.
        /// </summary>
        private AtomicReference<Stream> _emulatorLockfile;

        /// <summary>The file used as the <see cref="ServiceCrashLockfile"/> path.</summary>
        internal string ServiceLockfilePath =>
            Path.Combine(_battlestarEnvironment.LocalAppDataDir, ServiceCrashLockfile);

        /// <summary>The file used as the <see cref="EmulatorCrashLockfile"/> path.</summary>
        internal string EmulatorLockfilePath =>
            Path.Combine(_battlestarEnvironment.LocalAppDataDir, EmulatorCrashLockfile);

        /// <summary>
        /// RunContinuationsAsynchronously keeps awaiters of ReportCrashDumpsTask from running
        /// inline inside the finally block that completes it.
        /// </summary>
        private readonly TaskCompletionSource<bool> _crashDumpsReportedTcs =
            new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        public BlueScreenMonitoringModule(
            IRecorderModule recorderModuleRef,
            IDataStore dataStore,
            IIoOperations ioOperationsRef,
            IBattlestarEnvironment battlestarEnvironment)
        {
            _recorderLogger = Require.NotNull(recorderModuleRef).GlobalRecorderLogger;
            _dataStore = Require.NotNull(dataStore);
            _ioOperations = Require.NotNull(ioOperationsRef);
            _battlestarEnvironment = Require.NotNull(battlestarEnvironment);
        }

        public void StartTrackingEmulator(IKiwiEmulatorModule kiwiEmulatorModule)
        {
            // Monitoring is tied to the emulator controller's active scope, so the loop ends when
            // that scope is cancelled.
            WhenActive(kiwiEmulatorModule.Controller).AsyncCall(ct =>
                MonitorEmulatorModuleAsync(kiwiEmulatorModule, ct));
        }

        private async Task MonitorEmulatorModuleAsync(IKiwiEmulatorModule kiwiEmulatorModule, CancellationToken ct)
        {
            var observable = kiwiEmulatorModule.ObservableKiwiEmulatorState;
            // Yields the emulator's IsRunning value each time it changes, so each true creates a
            // lockfile and each false disposes it.
            var allIsRunningValuesObservable = observable.AllChangesOfAsync(state => state.IsRunning(), ct);

            await foreach (bool isRunning in allIsRunningValuesObservable)
            {
                if (isRunning)
                {
                    CreateEmulatorLockfile();
                }
                else
                {
                    DeleteEmulatorLockfile();
                }
            }
        }

        /// <summary>
        /// Completes with true when the dump check finishes, even when it throws, because the
        /// result is set in a finally block.
        /// </summary>
        public Task ReportCrashDumpsTask => _crashDumpsReportedTcs.Task;

        void IEagerService<Runnable>.Start()
        {
            StartEarlyChecksAndReporting();
        }

        public void StartEarlyChecksAndReporting()
        {
            // Must run before CreateServiceLockfile; otherwise this run's own fresh lockfile would
            // be reported as a crash from the previous run.
            var details = CheckAndReportLockfiles();
            CreateServiceLockfile();
            // The dump check runs on the thread pool and is added to BackgroundOperations; the
            // lockfile results computed above are passed in and sent along with any dump event.
            BackgroundOperations.Add(Task.Run(async () =>
            {
                try
                {
                    await CheckAndReportCrashdumpsAsync(details);
                }
                finally
                {
                    _crashDumpsReportedTcs.TrySetResult(true);
                }
            }));
        }

        private async Task CheckAndReportCrashdumpsAsync(BlueScreenDetails blueScreenDetails)
        {
            // Read before the current time is saved, so the comparisons below use the previous
            // run's time.
            var lastRunTimestamp = _dataStore.LoadLastRunTime();
            _dataStore.SaveLastRunTimeAsync(DateTimeOffset.Now);

            // Check kernel crash files
            try
            {
                string path = Environment.ExpandEnvironmentVariables(DefaultKernelDumpPath);

                DateTimeOffset? timestamp = _ioOperations.FileExists(path)
                    ? (DateTimeOffset?)_ioOperations.GetFileModificationTimeUtc(path)
                    : null;

                if (!timestamp.HasValue)
                {
                    _log.Info($"No kernel memory dump found at {path}.");
                }
                else if (lastRunTimestamp > timestamp)
                {
                    _log.Info($"Found an old kernel dump at {path}",
                        $"from {timestamp.Value.LocalDateTime:o}");
                }
                else
                {
                    _log.Info($"Recording a new kernel dump at {path}",
                        $"from {timestamp.Value.LocalDateTime:o}");
                    LogBluescreenDetected(timestamp.Value,
                        KernelCrashDumpTypeWrapper.Types.KernelCrashDumpType.MemoryDump, blueScreenDetails);
                }
            }
            catch (Exception e)
            {
                _log.Error($"Exception checking kernel memory dump timestamp: {e:full}");
            }

            // Check kernel minidump directory
            try
            {
                string dir = Environment.ExpandEnvironmentVariables(DefaultMinidumpPath);

                // Uses the directory's own modification time, which changes when files are added
                // to or removed from it, not the times of the files inside.
                var timestamp = _ioOperations.DirectoryExists(dir)
                    ? (DateTimeOffset?)_ioOperations.GetDirectoryModificationTimeUtc(dir)
                    : null;

                if (!timestamp.HasValue)
                {
                    _log.Info($"No kernel minidump directory found at {dir}.");
                }
                else if (lastRunTimestamp > timestamp)
                {
                    _log.Info($"Found an old kernel minidump directory at {dir},",
                        $"last updated {timestamp.Value.LocalDateTime:o}");
                }
                else
                {
                    _log.Info($"Recording a new kernel minidump in {dir}",
                        $"last updated {timestamp.Value.LocalDateTime:o}");
                    LogBluescreenDetected(timestamp.Value, KernelCrashDumpTypeWrapper.Types.KernelCrashDumpType.Minidump,
                        blueScreenDetails);
                }
            }
            catch (Exception e)
            {
                _log.Error($"Exception checking kernel minidump directory timestamp: {e:full}");
            }
        }

        private BlueScreenDetails CheckAndReportLockfiles()
        {
            // Both lockfiles are checked independently; a failure on one does not skip the other.
            bool bssLockfilePresent = CheckAndReportLockfile(ServiceLockfilePath,
                CrashLockfileWrapper.Types.CrashLockfile.Service);
            bool emulatorLockfilePresent = CheckAndReportLockfile(EmulatorLockfilePath,
                CrashLockfileWrapper.Types.CrashLockfile.EmulatorModule);

            return new BlueScreenDetails
            {
                BssLockfilePresent = bssLockfilePresent,
                EmulatorLockfilePresent = emulatorLockfilePresent
            };
        }

        /// <returns>Whether the lockfile was present.</returns>
        private bool CheckAndReportLockfile(string path,
            CrashLockfileWrapper.Types.CrashLockfile crashLockfile)
        {
            try
            {
                // A lockfile that is found is reported with its modification time but is not
                // deleted here; CreateLockfile deletes it later before creating a fresh one.
                if (_ioOperations.FileExists(path))
                {
                    LogCrashLockfileDetected(_ioOperations.GetFileModificationTimeUtc(path),
                        crashLockfile);
                    return true;
                }
            }
            catch (Exception e)
            {
                // A failed check is treated as if no lockfile were present.
                _log.Error($"Exception checking crash file {path}: {e:full}");
            }

            return false;
        }

        private void CreateServiceLockfile()
        {
            try
            {
                _serviceLockfile = CreateLockfile(ServiceLockfilePath);
            }
            catch (Exception e)
            {
                _log.Error($"Exception creating service crash file: {e:full}");
            }
        }

        private void CreateEmulatorLockfile()
        {
            try
            {
                _emulatorLockfile.Value = CreateLockfile(EmulatorLockfilePath);
            }
            catch (Exception e)
            {
                _log.Error($"Exception creating emulator crash file: {e:full}");
            }
        }

        private void DeleteEmulatorLockfile()
        {
            try
            {
                // GetAndSet(null) clears the reference and returns the previous stream. Disposing
                // it closes the handle, and DeleteOnClose then removes the file. When no stream is
                // held the null check skips the dispose.
                _emulatorLockfile.GetAndSet(null)?.Dispose();
            }
            catch (Exception e)
            {
                _log.Error($"Exception deleting emulator crash file: {e:full}");
            }
        }

        private Stream CreateLockfile(string lockfilePath)
        {
            //if we have a lockfile leftover from abnormal shutdown we should delete it before creating a new one
            if (_ioOperations.FileExists(lockfilePath))
            {
                _ioOperations.DeleteFile(lockfilePath);
            }

            // DeleteOnClose removes the file when the stream is closed normally, so a file that
            // survives means the process ended without closing the stream.
            return _ioOperations.CreateFile(
                lockfilePath, FileOptions.DeleteOnClose);
        }

        private void LogBluescreenDetected(
            DateTimeOffset timestamp,
            KernelCrashDumpTypeWrapper.Types.KernelCrashDumpType kernelCrashDumpType,
            BlueScreenDetails blueScreenDetails)
        {
            // The dump type is sent as the descriptor and the dump's modification time in Unix
            // milliseconds as the metric.
            _recorderLogger.LogInstantEventWithDescriptorAndMetric(
                BattlestarEventCode.CrashDumpEncounteredForBss,
                (int)kernelCrashDumpType,
                timestamp.ToUnixTimeMilliseconds(),
                new RecordDetails { BlueScreenDetails = blueScreenDetails });
        }

        private void LogCrashLockfileDetected(
            DateTimeOffset timestamp,
            CrashLockfileWrapper.Types.CrashLockfile crashLockfile)
        {
            // The lockfile kind is sent as the descriptor and the file's modification time in Unix
            // milliseconds as the metric.
            _recorderLogger.LogInstantEventWithDescriptorAndMetric(
                BattlestarEventCode.SystemEncounteredCrashLockfile,
                (long)crashLockfile,
                timestamp.ToUnixTimeMilliseconds());
        }
    }
}

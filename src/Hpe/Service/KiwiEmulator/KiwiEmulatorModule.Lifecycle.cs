/*
 * Handles the emulator's start, stop and exit events for the module. On start, while holding the
 * state lock, it resets connectivity-mismatch state and, after a snapshot restore, resumes the GPU
 * and leaves minimum memory mode. It may also create a log watcher, then starts a monitoring scope
 * that subscribes to the communication units' events and runs their state-observation loops. When
 * the serial log appears, the watcher gives way to a boot monitor whose wipe patterns come from a
 * flag. On stopping, the scope is invalidated, some handlers are detached, reporters stop and the
 * watcher and boot monitor are torn down; on stopped, exit details are re-raised and a Ghaxm vCPU
 * configuration failure marks Ghaxm incompatible.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Emulator;
using Google.Hpe.Service.KiwiEmulator.Audio;
using Google.Hpe.Service.KiwiEmulator.FileTransfer;
using Google.Hpe.Service.KiwiEmulator.Pcs;
using Google.Hpe.Service.KiwiEmulator.Utils;
using Google.Hpe.Service.KiwiEmulator.Vm;
using Google.Hpe.Service.KiwiEmulator.KiwiTombstoned;
using Google.Hpe.Service.KiwiEmulator.Window;
using Google.Hpe.Service.Security.Signals;
using Google.Hpe.Service.SecureEnv;
using Google.Hpe.Service.SystemCompatibility;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Hpe.Shared.V1;
using Google.Play.Games.Observables;
using Google.Play.Games.HardwareAssessor;
using Google.Play.Games.Logging;
using Google.Play.Games.Service.Phenotype;

namespace Google.Hpe.Service.KiwiEmulator
{
    /// <summary>
    /// The main emulator module implementation.
    ///
    /// </summary>
    public sealed partial class KiwiEmulatorModule : Module<BssStages.EmulatorCompatible>, IKiwiEmulatorModuleTestInterface
    {
        /// <summary>
        /// Setup runs only while the state is starting and the controller is not invalidated;
        /// otherwise the method returns early and EmulatorStarted is never raised for this call.
        /// </summary>
        private void OnEmulatorStarted(object sender, EmulatorStartedArgs args)
        {
            // Holding SyncRoot makes the starting check and the setup below one step with respect
            // to other code that locks the same root.
            using (Lock.On(_kiwiEmulatorState.SyncRoot))
            {
                if (!_kiwiEmulatorState.GetCurrentState().IsStarting() || Controller.IsInvalidated) return;

                ResetNetworkConnectivityMismatchState();

                StartedFromSnapshot = args.FromSnapshot;
                if (StartedFromSnapshot)
                {
                    // Neither call is awaited, so the lock is released without waiting for them;
                    // the GPU resume reports its own failures through MarkAsUnhealthy.
                    _ = ResumeGpuOnSnapshotRestoreAsync();
                    _ = KiwiEmulator.ExitMinimumMemoryModeAsync(GuestMode.MainGuestMode);
                }

                // initialize log watcher.
                if (_phenotypeFlagsController.Flags.KiwiEmulatorFeature.EnableLogWatcher)
                {
                    // don't let an error in initializing a log watcher crash the game.
                    try
                    {
                        _log.Info($"Initializing log watcher for {_kiwiEmulator.EmulatorSerialLogFile}.");

                        // Creating or subscribing can throw; the catch below only logs, so the
                        // emulator keeps starting without a watcher or boot monitor.
                        _androidLogWatcher = _androidLogWatcherFactory.CreateLogWatcher(_kiwiEmulator.EmulatorSerialLogFile);
                        _androidLogWatcher.Created += OnAndroidLogCreated;
                    }
                    catch (Exception e)
                    {
                        _log.Error($"unable to create android log watcher due to: {e:full}");
                    }
                }

                // The scope is kept in a field so OnEmulatorStopping can invalidate it and end the
                // monitoring started here.
                _kiwiEmulatorMonitoringScope = WhenActive().AsyncCall(MonitorKiwiEmulatorAsync);
            }
            // Raised after the lock is released, so subscribers do not run while SyncRoot is held.
            EmulatorStarted?.Invoke(this, args);
        }

        /// <summary>
        /// Subscribes the module to the communication, audio and memory units and collects the
        /// observation loops. The list capacity of 4 covers every loop it can add: PCS comm, Kiwi
        /// VM comm, window, and secure env when that unit exists. Each loop starts on the call that
        /// adds it, and the method returns one task combining them.
        /// </summary>
        private Task MonitorKiwiEmulatorAsync(CancellationToken ct)
        {
            var monitoringTasks = new List<Task>(4);

            {
                var pcsCommUnit = KiwiEmulator.PcsCommUnit;

                // Named handlers are processed by the module; the lambda subscriptions re-raise
                // the unit's event as the module's own event, passing the original sender and args
                // unchanged.
                pcsCommUnit.UserSettingsChangeRequested += ProcessChangeUserSettingsRequest;
                pcsCommUnit.WindowModeSetRequested += ProcessSetWindowModeRequest;
                pcsCommUnit.AndroidResolutionChangeRequested += ProcessChangeAndroidResolutionRequest;
                pcsCommUnit.GameExitRequested += (sender, args) => GameExitFromPcsRequested?.Invoke(sender, args);
                pcsCommUnit.GuestLogEventsRequested += ProcessGuestLogEventsRequest;
                pcsCommUnit.PcsSystemHealthReportReceived += ProcessPcsSystemHealthReport;
                pcsCommUnit.PlayProtectScanResultReceived += (sender, args) => PlayProtectScanResultReceived?.Invoke(sender, args);
                pcsCommUnit.GuestNavigateRequested += ProcessGuestNavigateRequest;
                // The PCS state loop runs synchronously until its first await, so it starts
                // observing before the remaining subscriptions below are added.
                monitoringTasks.Add(ObservePcsCommStatesAsync(ct));
                pcsCommUnit.ResetAdIdResultReceived += (sender, args) => ResetAdIdResultReceived?.Invoke(sender, args);
                pcsCommUnit.ResetPurchaseAuthSettingsResultReceived += (sender, args) => ResetPurchaseAuthSettingsResultReceived?.Invoke(sender, args);
                pcsCommUnit.MiniBugReportResultReceived += (sender, args) => MiniBugReportResultReceived?.Invoke(sender, args);
                pcsCommUnit.InAppPurchaseHintRequested += (sender, args) => InAppPurchaseHintRequested?.Invoke(sender, args);
                pcsCommUnit.TombstoneProtoStateReceived += ProcessSetTombstoneProtoStateRequest;
                pcsCommUnit.AndroidUserStateReceived += ProcessAndroidUserState;
                pcsCommUnit.ToggleSidebarVisibilityRequested += ProcessToggleSidebarVisibilityRequest;
                pcsCommUnit.FilePickerRequested += ProcessFilePickerRequest;
                pcsCommUnit.PrepareFileForAndroidRequested += ProcessPrepareFileForAndroidRequest;
                pcsCommUnit.LaunchPurchaseRequested += (sender, args) => LaunchPurchaseRequested?.Invoke(sender, args);
            }

            var kiwiTombstonedCommUnit = KiwiEmulator.KiwiTombstonedCommUnit;
            // The tombstone unit may be absent; OnEmulatorStopping detaches this handler under the
            // same null check.
            if (kiwiTombstonedCommUnit != null)
            {
                kiwiTombstonedCommUnit.TombstoneReceived += ProcessGuestTombstone;
            }

            if (_kiwiEmulator.FileTransferCommService != null)
            {
                // The handler is attached inside a call scoped to the file-transfer controller.
                // The infinite delay holds it until the token is cancelled, and the finally block
                // then detaches it, so the subscription lasts exactly as long as that scope.
                WhenActive(_kiwiEmulator.FileTransferCommService.FileTransferCommController).AsyncCall(async (controller, token) =>
                {
                    controller.PacketReceived += OnFileTransferPacketReceived;
                    try
                    {
                        // Cancellation is the normal way out; catching it lets the scoped call end
                        // without reporting an error.
                        await Task.Delay(Timeout.InfiniteTimeSpan, token);
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    finally
                    {
                        controller.PacketReceived -= OnFileTransferPacketReceived;
                    }
                });
            }

            var audioControlUnit = KiwiEmulator.AudioControlUnit;
            // Only attached when the audio unit exists; OnEmulatorStopping removes this handler
            // under the same check.
            if (audioControlUnit != null)
            {
                audioControlUnit.VolumeSettingChangeRequested += ProcessChangeVolumeSettingRequest;
            }

            var kiwiVmCommUnit = KiwiEmulator.KiwiVmCommUnit;
            {
                kiwiVmCommUnit.AddGuestDisplayResponseReceived += (sender, args) => AddGuestDisplayResponseReceived?.Invoke(sender, args);
                kiwiVmCommUnit.GameExitRequested += (sender, args) => GameExitFromVmRequested?.Invoke(sender, args);
                kiwiVmCommUnit.KiwiVmSystemHealthReportReceived += ProcessKiwiVmSystemHealthReport;
                kiwiVmCommUnit.KiwiVmDisplayStateReceived += (sender, args) => KiwiVmDisplayStateReceived?.Invoke(sender, args);
                // A named handler, so OnEmulatorStopping can remove it with -=.
                kiwiVmCommUnit.ProcessSidebarUserActionRequested += HandleProcessSidebarUserActionRequest;
                monitoringTasks.Add(ObserveKiwiVmCommStatesAsync(ct));
                kiwiVmCommUnit.SecurityTriggerReceived += (sender, args) => SecurityTriggerReceived?.Invoke(sender, args);
                kiwiVmCommUnit.SecuritySignalReceived += (sender, args) => SecuritySignalReceived?.Invoke(sender, args);
            }


            KiwiEmulator.PcsCommUnit.SecuritySignalReceived += (sender, args) => SecuritySignalReceived?.Invoke(sender, args);
            KiwiEmulator.PcsCommUnit.AndroidNotificationRequested += (sender, args) => AndroidNotificationRequested?.Invoke(sender, args);
            KiwiEmulator.PcsCommUnit.CreateAndroidUserResultReceived += (sender, args) => CreateAndroidUserResultReceived?.Invoke(sender, args);
            KiwiEmulator.PcsCommUnit.RemoveAndroidUserResultReceived += (sender, args) => RemoveAndroidUserResultReceived?.Invoke(sender, args);
            KiwiEmulator.PcsCommUnit.ClearAndroidUserResultReceived += (sender, args) => ClearAndroidUserResultReceived?.Invoke(sender, args);
            KiwiEmulator.PcsCommUnit.UpdateWindowsClipboardRequested += (sender, args) => UpdateWindowsClipboardRequested?.Invoke(sender, args);
            KiwiEmulator.PcsCommUnit.ChangeCursorRequested += ProcessChangeCursorRequest;
            KiwiEmulator.PcsCommUnit.GuestTraceResultReceived += (sender, args) => GuestTraceReceived?.Invoke(sender, args);
            KiwiEmulator.PcsCommUnit.GuestUseKiwiMouseRequested += ProcessGuestUseKiwiMouseRequest;

            // The window loop is always added, so the list holds three tasks, or four with a
            // secure env unit.
            monitoringTasks.Add(ObserveEmulatorWindowStatesAsync(ct));

            {
                var secureEnvCommUnit = KiwiEmulator.SecureEnvCommUnit;
                if (secureEnvCommUnit != null)
                {
                    // The secure env loop is added only when this unit exists.
                    monitoringTasks.Add(ObserveSecureEnvCommStatesAsync(ct));
                }
            }

#pragma warning disable CS4014
            UpdateLocaleAsync();
#pragma warning restore CS4014

            KiwiEmulator.MemoryPolicy.MemoryRecommendationChanged += HandleMemoryRecommendationChanged;

            SetOverlayFpsSettingFlag();

            // The scope started in OnEmulatorStarted runs the combined task built from the
            // collected loops.
            return Tasks.WhenAllCompletedOrAnyFaulted(monitoringTasks);
        }

        private async Task ObservePcsCommStatesAsync(CancellationToken ct)
        {
            // Processes every state change yielded until ct is cancelled, one at a time in arrival
            // order.
            await foreach (var item in KiwiEmulator.PcsCommUnit.ObservablePcsCommState.AllChangesAsync(ct))
            {
                ProcessPcsCommState(item);
            }
        }

        private async Task ObserveEmulatorWindowStatesAsync(CancellationToken ct)
        {
            await foreach (var item in KiwiEmulator.EmulatorWindowUnit.ObservableEmulatorWindowState.AllChangesAsync(ct))
            {
                ObserveEmulatorWindowState(item);
            }
        }

        private async Task ObserveSecureEnvCommStatesAsync(CancellationToken ct)
        {
            // Cleared before observing, so a secure env state kept from an earlier emulator run
            // does not carry into this one.
            _lastSecureEnvCommState = null;
            await foreach (var item in KiwiEmulator.SecureEnvCommUnit.ObservableSecureEnvCommState.AllChangesAsync(ct))
            {
                ObserveSecureEnvState(item);
            }
        }

        /// <summary>
        /// Resumes the GPU after a snapshot restore in three checks: the GPU guest daemon must
        /// connect within the connect timeout, the resume reply must reach a terminal status within
        /// the resume timeout, and that status must be ResumeSuccess. Each failure logs, marks a
        /// distinct health status and stops; cancellation through the controller's invalidation
        /// token is treated as a failure.
        /// </summary>
        private async Task ResumeGpuOnSnapshotRestoreAsync()
        {
            // These events take 2 different paths in the host process, hence the separate
            // log messages to confirm both paths received the events as expected.
            _log.Info($"Snapshot restore: waiting for gpu control to connect.");
            try
            {
                var connected = await _kiwiEmulator.GpuControlCommUnit.ObservableGpuControlCommState.WaitUntil(
                    state => state.StatusCase == GpuControlCommState.StatusOneofCase.GuestDaemonConnected,
                    _snapshotRestoreGpuControlConnectTimeout.TotalMilliseconds,
                    Controller.InvalidationToken);
                // WaitUntil reports false when the condition is not met before the timeout.
                if (!connected)
                {
                    _log.Warn($"failed to resume emulator GPU on snapshot restore", $"(gpu guest daemon connection timed out).");
                    MarkAsUnhealthy(HealthStatus.FailedSnapshotGpuResume);
                    return;
                }
            }
            catch (OperationCanceledException)
            {
                _log.Warn($"failed to resume emulator GPU on snapshot restore (connect task cancelled).");
                MarkAsUnhealthy(HealthStatus.FailedSnapshotGpuResumeCancelled);
                return;
            }

            _log.Info($"Snapshot restore: gpu control connected.");

            // The resume call is not awaited; its outcome is read from ResumeStatus in the
            // observable state instead.
            _kiwiEmulator.GpuControlCommUnit.Controller.ResumeAsync(Controller.InvalidationToken);

            try
            {
                var resumed = await _kiwiEmulator.GpuControlCommUnit.ObservableGpuControlCommState.WaitUntil(
                    state => state.ResumeStatus.IsTerminalState(),
                    _snapshotRestoreGpuControlResumeTimeout.TotalMilliseconds,
                    Controller.InvalidationToken);
                if (!resumed)
                {
                    _log.Warn($"failed to resume emulator GPU on snapshot restore (IPC reply timed out).");
                    MarkAsUnhealthy(HealthStatus.FailedSnapshotGpuResumeTimeout);
                    return;
                }
            }
            catch (OperationCanceledException)
            {
                _log.Warn($"failed to resume emulator GPU on snapshot restore (resume task cancelled).");
                MarkAsUnhealthy(HealthStatus.FailedSnapshotGpuResumeCancelled);
                return;
            }

            // It is only safe to proceed if the resume IPC succeeded.
            _log.Info($"Snapshot restore: gpu control resume reply received.");

            // A terminal status can also be a failure, so the current state is read again to tell
            // success apart.
            var state = _kiwiEmulator.GpuControlCommUnit.ObservableGpuControlCommState.GetCurrentState();
            if (state.ResumeStatus != GpuControlCommState.Types.ResumeStatus.ResumeSuccess)
            {
                _log.Warn($"failed to resume emulator GPU on snapshot restore (IPC failed).");
                MarkAsUnhealthy(HealthStatus.FailedSnapshotGpuResumeIpcFailure);
                return;
            }

            _log.Info($"Snapshot restore: gpu control resume succeeded.");
        }

        private void OnAndroidLogCreated(object source, FileSystemEventArgs args)
        {
#pragma warning disable CS4014
            OnAndroidLogCreatedAsync();
#pragma warning restore CS4014
        }

        private async Task OnAndroidLogCreatedAsync()
        {
            // The watcher's only job is to notice the serial log being created; it is disposed
            // before the boot monitor takes over the same file.
            DisposeAndroidLogWatcher();

            try
            {
                // GetBootFailureLogPatternsNeedingWipe throws when its flag is empty; the catch
                // below logs that and no boot monitor runs.
                _androidBootMonitor = _androidBootMonitorFactory.CreateBootMonitor(
                    _kiwiEmulator.EmulatorSerialLogFile,
                    GetBootFailureLogPatternsNeedingWipe(),
                    _bootProgressLogStrings);
                _androidBootMonitor.AndroidWipeRequired += OnAndroidWipeRequired;
                _androidBootMonitor.BootProgressUpdated += OnBootProgressUpdated;
                _androidBootMonitor.UserdataFsDetected += OnUserdataFileSystemMounted;
                _androidBootMonitor.GuestAcpiDaemonReady += OnGuestAcpiDaemonReady;
                _androidBootMonitor.DoubleFaultPanic += OnDoubleFaultPanic;
                _androidBootMonitor.KernelPanic += OnKernelPanic;
                // Every handler is attached before StartAsync, so no boot event goes unhandled.
                // Start is tied to the invalidation token, so it stops once the controller is
                // invalidated.
                await _androidBootMonitor.StartAsync(Controller.InvalidationToken);
            }
            catch (Exception e)
            {
                _log.Error($"unable to create android boot monitor due to: {e:full}");
            }

        }

        /// <summary>
        /// Splits the comma-separated flag value without trimming: "a,b" gives ["a", "b"], "a, b"
        /// gives ["a", " b"], and "a,,b" keeps an empty entry between them. An empty or null value
        /// throws ArgumentException.
        /// </summary>
        private List<string> GetBootFailureLogPatternsNeedingWipe()
        {
            string bootFailureLogPatternsNeedingWipe = _phenotypeFlagsController.Flags.KiwiEmulatorFeature.BootFailureLogPatternsNeedingWipe;
            if (String.IsNullOrEmpty(bootFailureLogPatternsNeedingWipe))
            {
                throw new ArgumentException("Boot failure log patterns that need data wiping cannot be null or empty.");
            }

            return bootFailureLogPatternsNeedingWipe.Split(',').ToList();
        }

        private void OnEmulatorStopping(object sender, EventArgs unused)
        {
            // Invalidated first so the monitoring loops and scoped subscriptions begin shutting
            // down before the other teardown.
            _kiwiEmulatorMonitoringScope.Invalidate();

            ResetNetworkConnectivityMismatchState();

            {
                var audioControlUnit = KiwiEmulator.AudioControlUnit;
                if (audioControlUnit != null)
                {
                    // Matches the null-checked subscription made in MonitorKiwiEmulatorAsync.
                    audioControlUnit.VolumeSettingChangeRequested -= ProcessChangeVolumeSettingRequest;
                }
            }

            if (KiwiEmulator.KiwiVmCommUnit != null)
            {
                KiwiEmulator.KiwiVmCommUnit.ProcessSidebarUserActionRequested -= HandleProcessSidebarUserActionRequest;
            }

            // Both health reporters are stopped on every stop, whether or not they were started
            // during this run.
            _kiwiVmSystemHealthReporter.Stop();
            _pcsSystemHealthReporter.Stop();

            DisposeAndroidLogWatcher();
            // Not awaited, so stopping the boot monitor continues after this handler returns.
            StopAndroidBootMonitorAsync(unsubscribe: true, disposeWatcher: true);

            if (KiwiEmulator.KiwiTombstonedCommUnit != null)
            {
                KiwiEmulator.KiwiTombstonedCommUnit.TombstoneReceived -= ProcessGuestTombstone;
            }

        }

        private void OnEmulatorStopped(object sender, EmulatorStoppedArgs args)
        {

            // Re-raises the stop details as the module's EmulatorExited event, copying each field
            // from the stop args.
            EmulatorExited?.Invoke(this, new EmulatorExitArgs
            {
                HasPcsConnected = args.HasPcsConnected,
                HasGfxstreamInitialized = args.HasGfxstreamInitialized,
                ShuttingDown = args.ShuttingDown,
                EmulatorUptimeMs = args.UpTime,
                StoppingReason = args.StoppingReason,
                HealthStatus = args.HealthStatus,
                MiscImgContents = args.MiscImgContents,
                ExitCode = args.ExitCode,
                ExitMethod = args.ExitMethod,
            });

            // If QEMU configureVcpu fails, switch to WHPX for subsequent launches (exit reason: -524353524)
            if (_hypervisorController.EnabledHypervisorType == HypervisorType.Ghaxm)
            {
                // Under Ghaxm the exit code is recorded on every stop; only the vCPU configuration
                // failure code triggers the fallback below.
                var exitCode = args.ExitCode;
                _hypervisorController.SetGhaxmExitCodeBeforeGamePlayed(exitCode);
                if (exitCode == ExitCodeFailedConfigureVcpu)
                {
                    // Records why Ghaxm is incompatible before marking it so through the system
                    // compatibility controller, which runs as a scoped call without being awaited
                    // here.
                    _hypervisorController.SetGhaxmIncompatibilityReason(HypervisorModuleState.Types.GhaxmIncompatibilityReason.EmulatorAbnormalVcpuConfigFailure);
                    _log.Error($"Attempting fallback to WHPX due to exit code: {exitCode}");
                    // Fallback to WHPX for subsequent launches
                    WhenActive(_systemCompatibilityModule.GetController()).AsyncCall((c, _) => c.SetGhaxmIncompatibleAsync());
                }
            }
        }
    }
}

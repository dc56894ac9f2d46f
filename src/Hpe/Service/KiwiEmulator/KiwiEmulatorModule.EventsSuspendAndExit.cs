using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.Emulator;
using Google.Hpe.Service.KiwiEmulator.Audio;
using Google.Hpe.Service.KiwiEmulator.FileTransfer;
using Google.Hpe.Service.KiwiEmulator.KiwiTombstoned;
using Google.Hpe.Service.KiwiEmulator.Pcs;
using Google.Hpe.Service.KiwiEmulator.Vm;
using Google.Hpe.Service.RuntimeSettings;
using Google.Hpe.Service.Security.Signals;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Games.Service.Ipc;
using System;
using System.Threading.Tasks;

namespace Google.Hpe.Service.KiwiEmulator
{
    /// <summary>
    /// Type Safe module that provides a Scoped KiwiEmulator controller, and a KiwiEmulator request
    /// controller.
    /// </summary>
    /// <remarks>
    /// This module is intentionally placed at its own stage so it can be granularly enabled or
    /// disabled based on its OS support.
    /// </remarks>
    public sealed partial class KiwiEmulatorModule
        : Module<BssStages.EmulatorCompatible>, IKiwiEmulatorModuleTestInterface, IKiwiEmulatorModule,
          IKiwiEmulatorRequestController, IKiwiEmulatorScopedController
    {
        #region IKiwiEmulatorModuleTestInterface
        MutableProtoObservable<KiwiEmulatorState> IKiwiEmulatorModuleTestInterface.KiwiEmulatorState
            => _kiwiEmulatorState;

        public bool DynamicMemoryManagementEnabled => _dynamicMemoryManagementEnabled;



        /// <inheritDoc />
        public Scoped<IKiwiEmulatorController> Controller { get; }

        /// <inheritDoc />
        IAudioControlUnit IKiwiEmulatorModuleTestInterface.AudioControlUnit
            => KiwiEmulator.AudioControlUnit;

        /// <inheritDoc />
        IPcsCommUnitTestInterface IKiwiEmulatorModuleTestInterface.PcsCommUnit
            => (IPcsCommUnitTestInterface)KiwiEmulator.PcsCommUnit;

        /// <inheritDoc />
        IKiwiVmCommUnitTestInterface IKiwiEmulatorModuleTestInterface.KiwiVmCommUnit
            => (IKiwiVmCommUnitTestInterface)KiwiEmulator.KiwiVmCommUnit;

        /// <summary>
        /// Once Controller has been invalidated, this property throws ObjectDisposedException. Code
        /// that must tolerate a missing emulator reads _kiwiEmulator directly and checks it for
        /// null.
        /// </summary>
        private IKiwiEmulator KiwiEmulator
        {
            get
            {
                if (Controller.IsInvalidated)
                {
                    throw new ObjectDisposedException("Kiwi emulator has been disposed.");
                }
                return _kiwiEmulator;
            }
        }

        /// <summary>
        /// This property returns the module itself. It throws under the same invalidation rule as
        /// KiwiEmulator.
        /// </summary>
        public IKiwiEmulatorRequestController RequestController
        {
            get
            {
                if (Controller.IsInvalidated)
                {
                    throw new ObjectDisposedException("Kiwi emulator request controller has been disposed.");
                }

                return this;
            }
        }

        int IKiwiEmulatorModuleTestInterface.NumConsecutiveMissingPcsSystemHealthReports
            => _pcsSystemHealthReporter.NumConsecutiveMissingReports;

        int IKiwiEmulatorModuleTestInterface.NumConsecutiveMissingKiwiVmSystemHealthReports
            => _kiwiVmSystemHealthReporter.NumConsecutiveMissingReports;

        Task IKiwiEmulatorModuleTestInterface.DeviceIdTimeoutTask
            => _deviceIdTimeoutTask;

        Task IKiwiEmulatorModuleTestInterface.KiwiVmHwndTimeoutForTestingTask
            => _kiwiVmHwndTimeoutForTestingTask;

        TimeSpan IKiwiEmulatorModuleTestInterface.KiwiVmHwndTimeout
        {
            get { return _kiwiVmHwndTimeout; }
            set { _kiwiVmHwndTimeout = value; }
        }

        Task IKiwiEmulatorModuleTestInterface.RequiredPackagesTimeoutTask
            => _requiredPackagesTimeoutTask;

        TimeSpan IKiwiEmulatorModuleTestInterface.RequiredPackagesTimeout
        {
            get { return _requiredPackagesTimeout; }
            set { _requiredPackagesTimeout = value; }
        }

        TimeSpan IKiwiEmulatorModuleTestInterface.KiwiVmModuleFailureTimeout
        {
            get { return _kiwiVmModuleFailureTimeout; }
            set { _kiwiVmModuleFailureTimeout = value; }
        }

        TimeSpan IKiwiEmulatorModuleTestInterface.KiwiVmChangeCursorTimeout
        {
            get { return _kiwiVmChangeCursorTimeout; }
            set { _kiwiVmChangeCursorTimeout = value; }
        }

        TimeSpan IKiwiEmulatorModuleTestInterface.BootMonitorFlushTimeout
        {
            get { return _bootMonitorFlushTimeout; }
            set { _bootMonitorFlushTimeout = value; }
        }

        TimeSpan IKiwiEmulatorModuleTestInterface.WindowOpenTimeout
        {
            get { return _windowOpenTimeout; }
            set { _windowOpenTimeout = value; }
        }

        TimeSpan IKiwiEmulatorModuleTestInterface.ConnectivityMismatchCrashReportToUnhealthyDelay
        {
            get { return _connectivityMismatchCrashReportToUnhealthyDelay; }
            set { _connectivityMismatchCrashReportToUnhealthyDelay = value; }
        }

        Task IKiwiEmulatorModuleTestInterface.SuspendResumeTask
            => _suspendResumeTask;

        Task IKiwiEmulatorModuleTestInterface.DoIfNoEmulatorExitImminentTask
            => _doIfNoEmulatorExitImminentTask;

        Task IKiwiEmulatorModuleTestInterface.SetKeyboardLayoutTask
            => _setKeyboardLayoutTask;

        Task IKiwiEmulatorModuleTestInterface.UploadCrashReportAsyncTask
            => _uploadCrashReportAsyncTask;

        Task IKiwiEmulatorModuleTestInterface.MarkEmulatorUnhealthyFromConnectivityMismatchTask
            => _markEmulatorUnhealthyFromConnectivityMismatchTask;

        Task IKiwiEmulatorModuleTestInterface.ProcessGuestNavigateRequestTask
            => _processGuestNavigateRequestTask;

        /// <summary>
        /// This completes once queued updates to the recorder token observable have been processed.
        /// </summary>
        Task IKiwiEmulatorModuleTestInterface.WaitForRecorderAuthTokenSynchronizationAsync()
            => ((IAsyncObservableTestInterface<string>)_recorderAuthTokenForKiwi).WaitUntilIdleAsync();

        /// <summary>
        /// Each observable is waited on in turn. Changes in an earlier one can queue work in a
        /// later one, so this order lets downstream updates settle.
        /// </summary>
        async Task IKiwiEmulatorModuleTestInterface.WaitUntilAllObservablesIdleAsync()
        {
            await _runtimeSettingsModule.ObservableRuntimeSettingsModuleState.ForTests
                .WaitUntilIdleAsync();

            await _kiwiEmulatorState.ForTests.WaitUntilIdleAsync();

            await _developerModeCombinedObservable.ForTests.WaitUntilIdleAsync();

            // This cast assumes _recorderState implements IRecorderStateTestInterface. Otherwise
            // the as-cast yields null and the call throws.
            await (_recorderState as IRecorderStateTestInterface)
                .WaitUntilIdleAsync();
        }
        #endregion

        #region IKiwiEmulatorRequestController

        public event EventHandler<UserExitGameRequestArgs> GameExitFromPcsRequested;

        public event EventHandler<UserExitGameFromVmRequestArgs> GameExitFromVmRequested;

        public event EventHandler<GuestLogEventsRequestArgs> GuestLogEventsRequested;

        public event EventHandler<SecurityTriggerArgs> SecurityTriggerReceived;

        public event EventHandler<SecuritySignalArgs> SecuritySignalReceived;

        public event EventHandler<ResetAdIdResultArgs> ResetAdIdResultReceived;

        public event EventHandler<ResetPurchaseAuthSettingsResultArgs> ResetPurchaseAuthSettingsResultReceived;

        public event EventHandler<Emulator.PlayStoreDetailsNavigationArgs> PlayStoreDetailsNavigationRequested;

        public event EventHandler<MiniBugReportResultArgs> MiniBugReportResultReceived;

        public event EventHandler<string> BootErrorLogsReceived;

        public event EventHandler<PlayProtectScanResultArgs> PlayProtectScanResultReceived;

        public event EventHandler<SetAndroidResolutionArgs> AndroidResolutionChangeRequested;

        public event EventHandler<ChangeVolumeSettingArgs> VolumeSettingChangeRequested;

        public event EventHandler<TombstoneProtoStateArgs> TombstoneProtoStateReceived;

        public event EventHandler<InAppPurchaseHintRequestArgs> InAppPurchaseHintRequested;

        public event EventHandler<AndroidNotificationRequestArgs> AndroidNotificationRequested;

        public event EventHandler<CreateAndroidUserResultArgs> CreateAndroidUserResultReceived;

        public event EventHandler<RemoveAndroidUserResultArgs> RemoveAndroidUserResultReceived;

        public event EventHandler<ClearAndroidUserResultArgs> ClearAndroidUserResultReceived;

        public event EventHandler<EmulatorStartedArgs> EmulatorStarted;

        public event EventHandler<EmulatorExitArgs> EmulatorExited;

        public event EventHandler<UpdateWindowsClipboardRequestArgs> UpdateWindowsClipboardRequested;

        public event EventHandler<AddGuestDisplayResponseArgs> AddGuestDisplayResponseReceived;

        public event EventHandler<KiwiVmDisplayStateReceivedArgs> KiwiVmDisplayStateReceived;

        public event EventHandler<SetWindowModeRequestArgs> WindowModeSetRequested;

        public event EventHandler<GuestTraceResultArgs> GuestTraceReceived;

        public event EventHandler<ProcessSidebarUserActionArgs> ProcessSidebarUserActionRequested;

        public event EventHandler<ToggleSidebarVisibilityRequestArgs> ToggleSidebarVisibilityRequested;

        public event EventHandler<UseKiwiMouseArgs> GuestUseKiwiMouseRequested;

        public event EventHandler<TombstoneReceivedEventArgs> TombstoneReceived;

        public event EventHandler<KiwiVmSystemHealthReportArgs> KiwiVmSystemHealthReportReceived;

        public event EventHandler<FilePickerRequestArgs> FilePickerRequestArgsReceived;

        public event EventHandler<FileTransferPacketArgs> FileTransferPacketReceived;

        public event EventHandler<PrepareFileForAndroidRequestArgs> PrepareFileForAndroidRequestArgsReceived;

        public event EventHandler<LaunchPurchaseRequestArgs> LaunchPurchaseRequested;

        public async Task CleanUpUserDataAsync()
        {
            // When the emulator has not been created, cleanup is a logged no-op rather than an
            // error.
            if (_kiwiEmulator == null)
            {
                _log.Info($"Kiwi emulator is not initialized; skipping user data cleanup.");
                return;
            }
            // This overload passes a null token provider to the emulator.
            await _kiwiEmulator.CleanUpUserDataAsync(null);
        }

        public async Task CleanUpUserDataAsync(IAccessTokenProvider accessTokenProvider)
        {
            if (_kiwiEmulator == null)
            {
                _log.Info($"Kiwi emulator is not initialized; skipping user data cleanup.");
                return;
            }
            await _kiwiEmulator.CleanUpUserDataAsync(accessTokenProvider);
        }

        /// <summary>
        /// Crash report requests are throttled. The time check and the update of
        /// NextAllowedCrashReportTime happen together under the state lock, so two concurrent
        /// callers cannot both get through. A request inside the cooldown returns a completed task
        /// and sends nothing. For example, with a 10 minute cooldown, a request at 12:00 moves the
        /// next allowed time to 12:10, and a request at 12:05 is dropped.
        /// </summary>
        public Task UploadCrashReportAsync(CrashReportRequest request)
        {
            using (Lock.On(_kiwiEmulatorState.SyncRoot))
            {
                if (_clock.UtcNow < NextAllowedCrashReportTime)
                {
                    _log.Info($"not sending Kiwi crash report request: {_clock.UtcNow} <", $"{NextAllowedCrashReportTime}.");
                    return Task.CompletedTask;
                }
                NextAllowedCrashReportTime = _clock.UtcNow + CrashReportCooldownDelay;
            }

            _log.Info($"requesting crash report from Kiwi.");
            return SendVmAsync<CrashReportRequest, EmptyResponse>(
                IpcMethods.UploadCrashReport,
                request);
        }

        #endregion

        private void EnsureTimeInSyncAfterWindowsSessionResumeEvent(SuspendResumeEvent evt)
        {
            // Events are ignored unless the emulator is running healthy. This check happens before
            // the lock is taken, so the state can change afterwards. For that reason the queued
            // handlers check it again inside Mutate.
            if (!_kiwiEmulatorState.GetCurrentState().IsRunningHealthy())
            {
                return;
            }

            using (Lock.On(_kiwiEmulatorState.SyncRoot))
            {
                if (evt == SuspendResumeEvent.Resume)
                {
                    _kiwiEmulator?.DurationTimer.Resume();
                    // Each transition is chained onto _suspendResumeTask, so suspend and resume
                    // run one after another in the order the events arrive. A resume that follows
                    // a suspend waits until the suspend call has finished. Unwrap makes the stored
                    // task complete only when the inner async work completes, not when it merely
                    // starts.
                    _suspendResumeTask = _suspendResumeTask.ContinueWith((_) => ResumeEmulatorAsync()).Unwrap();
                }
                else if (evt == SuspendResumeEvent.Suspend)
                {
                    _kiwiEmulator?.DurationTimer.Pause();
                    // The suspend work is queued on the same chain as resume, so it never overlaps
                    // a resume that is still in progress.
                    _suspendResumeTask = _suspendResumeTask.ContinueWith((_) => SuspendEmulatorAsync()).Unwrap();
                }
            }
        }

        private async Task ResumeEmulatorAsync()
        {
            // DO NOT LOCK with _kiwiEmulatorState.SyncRoot.
            _log.Info($"resuming VM, starting health report scheduler, and updating time on the emulator after",
                      $"a session resume in case it hibernated.");

            bool resumed = await SendVmAsync<ResumeVmRequest, EmptyResponse>(
                IpcMethods.ResumeVm,
                new ResumeVmRequest());

            // If the emulator stopped being healthy while ResumeVm was in flight, the lambda
            // returns false and leaves the state untouched. If the resume failed, the emulator is
            // marked VmUnhealthy instead of being left suspended.
            _kiwiEmulatorState.Mutate(state =>
            {
                if (!state.IsRunningHealthy())
                {
                    return false;
                }

                if (resumed)
                {
                    ResetNetworkConnectivityMismatchState();
                    _kiwiVmSystemHealthReporter.Start();
                    _pcsSystemHealthReporter.Start();
                    // The system time update is added to BackgroundOperations and not awaited, so
                    // it does not hold the state mutation open.
                    BackgroundOperations.Add(SendPcsAsync<UpdateSystemTimeRequest, EmptyResponse>(
                        IpcMethods.UpdateEmulatorTime,
                        new UpdateSystemTimeRequest { }));
                    state.Running.Suspended = false;
                    _recorderLogger.LogDurationEvent(
                        BattlestarEventCode.BstarVmHibernatingDuration,
                        _suspensionTimeOffset == default ? -1 :
                            (int)(_clock.Now.Subtract(_suspensionTimeOffset).TotalMilliseconds));
                }
                else
                {
                    _log.Error($"unable to tell VM to resume so marking emulator as unhealthy.");
                    state.Running.HealthStatus = HealthStatus.VmUnhealthy;
                }

                return true;
            });
        }

        private async Task SuspendEmulatorAsync()
        {
            // DO NOT LOCK with _kiwiEmulatorState.SyncRoot.
            _log.Info($"suspending the emulator and unscheduling health reports.");
            // The health reporters and the log watcher are stopped before the VM is asked to
            // suspend. They are restarted only after a resume succeeds.
            ResetNetworkConnectivityMismatchState();
            _kiwiVmSystemHealthReporter.Stop();
            _pcsSystemHealthReporter.Stop();
            DisposeAndroidLogWatcher();

            // Stop Android Boot Monitor, as it will not be operational during a hibernation.
            await StopAndroidBootMonitorAsync(false, true);

            // The suspend request is sent only after the boot monitor has been stopped.
            bool suspended = await SendVmAsync<SuspendVmRequest, EmptyResponse>(
                IpcMethods.SuspendVm,
                new SuspendVmRequest());

            _kiwiEmulatorState.Mutate(state =>
            {
                if (!state.IsRunningHealthy())
                {
                    // We may have exited while awaiting the suspend call above.
                    // Don't race with exit.
                    return false;
                }

                if (suspended)
                {
                    state.Running.Suspended = true;
                    // The suspension time is recorded only when the suspend succeeds.
                    // ResumeEmulatorAsync reads it to compute the hibernation duration.
                    _suspensionTimeOffset = _clock.Now;
                    _recorderLogger.LogInstantEvent(BattlestarEventCode.BstarVmHibernating);
                }
                else
                {
                    _log.Warn($"unable to tell VM to suspend so marking emulator as unhealthy.");
                    state.Running.HealthStatus = HealthStatus.VmSuspendFailed;
                }

                return true;
            });
        }

        /// <summary>
        /// Exit methods are tried in a fixed order of preference. The first is a snapshot. Next is
        /// a shutdown request through PCS, used when the guest is connected. Last is an ACPI
        /// shutdown through the VM channel, which needs both host and GuestAcpi to be connected.
        /// When none of these apply, the result reports that a graceful exit is not possible.
        /// </summary>
        private IKiwiEmulator.GracefulExitDetails ExitEmulatorGracefully()
        {
            var shutdownRequest = new ShutdownRequest();
            KiwiEmulatorState state = _kiwiEmulatorState.GetCurrentState();

            if (ShouldSnapshotEmulator(state))
            {
                // The snapshot task is not awaited. The exit details return at once while
                // compaction and the snapshot continue in the background. The flag timeout passed
                // back to the caller bounds how long the caller waits for this whole sequence.
                SnapshotEmulatorOnShutdownAsync();

                long snapshotTimeoutMs = _phenotypeFlagsController.Flags.KiwiEmulatorFeature.TotalSnapshotTimeoutMs;
                // The snapshot timeout flag is a long and is cast to int here.
                return new IKiwiEmulator.GracefulExitDetails(true, EmulatorExitMethod.Snapshot, (int)snapshotTimeoutMs);
            }

            if (state.Guest == KiwiEmulatorState.Types.ConnectionStatus.Connected)
            {
                _log.Info($"Requesting PCS to shutdown gracefully.");
                // The shutdown request is sent without awaiting its response. The returned details
                // describe how the exit was started, not whether it finished.
                KiwiEmulator.PcsCommUnit.PcsCommController.RequestAsync<ShutdownRequest, EmptyResponse>(
                   IpcMethods.EmulatorShutdown, shutdownRequest);
                return new IKiwiEmulator.GracefulExitDetails(true, EmulatorExitMethod.Userquit);
            }
            else if (state.Host == KiwiEmulatorState.Types.ConnectionStatus.Connected
                && state.GuestAcpi == KiwiEmulatorState.Types.ConnectionStatus.Connected)
            {
                _log.Info($"Requesting kiwi to shutdown gracefully.");
                KiwiEmulator.KiwiVmCommUnit.Controller.RequestAsync<ShutdownRequest, EmptyResponse>(
                    IpcMethods.EmulatorShutdown, shutdownRequest);
                return new IKiwiEmulator.GracefulExitDetails(true, EmulatorExitMethod.ACPI);
            }
            else
            {
                _log.Warn($"Emulator cannot be gracefully shutdown as service",
                          $"has no connection to PCS or (kiwi && ACPI)");
                return new IKiwiEmulator.GracefulExitDetails(false);
            }
        }

        /// <summary>
        /// A snapshot is taken only when all three conditions hold. Snapshotting must be enabled
        /// for the graphics mode in use. Both guest and host must be connected. There must be no
        /// stopping reason, or one that is not classed as unhealthy.
        /// </summary>
        private bool ShouldSnapshotEmulator(KiwiEmulatorState kiwiState)
        {
            var snapshotController = _kiwiEmulator.SnapshotController;
            bool isHardwareAccelerationOn = this.KiwiEmulator.GraphicsApiInUse == GraphicsApiType.Hardware;
            if (!snapshotController.IsSnapshottingEnabled(isHardwareAccelerationOn))
            {
                return false;
            }

            if (kiwiState.Guest == KiwiEmulatorState.Types.ConnectionStatus.Connected &&
                kiwiState.Host == KiwiEmulatorState.Types.ConnectionStatus.Connected)
            {
                // The stopping reason is read from the live state, not from the kiwiState
                // argument.
                Stopping stopping = _kiwiEmulatorState.GetCurrentState().Stopping;
                return stopping == null ||
                    !ProtoExtensions.IsUnhealthyStoppingReason(stopping.StoppingReason);
            }

            return false;
        }

        private async Task SnapshotEmulatorOnShutdownAsync()
        {
            _log.Info($"snapshotting: attempting compaction prior to VM snapshot.");
            _log.Info($"snapshotting: guest memory size before snapshotting: ",
                      $"{_kiwiEmulatorState.GetCurrentState().KiwiVmState.MemoryState.VmMemorySizeMb}MB");

            // The guest is put into minimum memory mode first, so that its memory can shrink
            // before the wait below begins.
            await this.KiwiEmulator.EnterMinimumMemoryModeAsync(GuestMode.Full);

            int? targetRamMb = _kiwiEmulator.MemoryPolicy.GetMemoryRecommendation().RecommendedRamMb;
            float compactionSizeMultiplier = _phenotypeFlagsController.Flags.KiwiEmulatorFeature.SnapshottingCompactionMemorySizeMultiplier;
            long snapshottingCompactionTimeoutMs = _phenotypeFlagsController.Flags.KiwiEmulatorFeature.SnapshottingCompactionTimeoutMs;
            // When there is no recommended RAM size, waiting is skipped and the snapshot is
            // attempted immediately.
            if (targetRamMb.HasValue)
            {
                bool reachedTarget = false;
                try
                {
                    // The wait ends once guest memory drops below the recommended size times the
                    // multiplier, or when the timeout expires. For example, a 4096 MB
                    // recommendation with a 1.25 multiplier waits for memory to fall below 5120
                    // MB. Cancellation through the invalidation token is caught, and the snapshot
                    // is still attempted.
                    reachedTarget = await _kiwiEmulatorState.WaitUntil(
                        (state) => state.KiwiVmState.MemoryState.VmMemorySizeMb <
                            targetRamMb * compactionSizeMultiplier,
                        snapshottingCompactionTimeoutMs,
                        Controller.InvalidationToken);
                }
                catch (OperationCanceledException e)
                {
                    _log.Info($"waiting for compaction cancelled: {e}");
                }

                if (reachedTarget)
                {
                    _log.Info($"snapshotting: compaction complete");
                }
                else
                {
                    _log.Info($"snapshotting: compaction did not complete within the expected timeout");
                }
            }
            else
            {
                _log.Warn($"snapshotting: no recommended RAM size was available; not waiting for compaction");
            }

            _log.Info($"snapshotting: guest memory size after compaction: ",
                      $"{_kiwiEmulatorState.GetCurrentState().KiwiVmState.MemoryState.VmMemorySizeMb}MB");

            _log.Info($"snapshotting: attempting to take VM snapshot.");
            var shutdownRequest = new ShutdownRequest();
            // This state is read before the snapshot attempt. The fallback decision further down
            // uses it, not the state after the failure.
            KiwiEmulatorState state = _kiwiEmulatorState.GetCurrentState();
            if (await _kiwiEmulator.SnapshotController.TakeSnapshotAndExitEmulatorAsync())
            {
                _log.Info($"Snapshot taken successfully. VM exit pending.");
                return;
            }

            _log.Warn($"Snapshot failed.");
            // After a failed snapshot, an ACPI shutdown is requested only when the host is
            // connected. That request is not awaited either.
            if (state.Host == KiwiEmulatorState.Types.ConnectionStatus.Connected)
            {
                _log.Warn($"Snapshot failed. Falling back to ACPI shutdown.");
                _kiwiEmulator.KiwiVmCommUnit.Controller.RequestAsync<ShutdownRequest, EmptyResponse>(
                       IpcMethods.EmulatorShutdown, shutdownRequest);
                return;
            }
            _log.Warn($"Snapshot failed. KiwiVM not connected, not attempting ACPI shutdown.");
        }
    }
}

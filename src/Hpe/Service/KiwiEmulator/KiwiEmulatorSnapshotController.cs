/*
 * Decides whether the emulator VM may be snapshotted, saves a snapshot of the running VM on
 * request, and returns a stored snapshot's path at startup when its recorded shape matches the
 * current one. A shape is a SHA-256 hash of the trimmed emulator arguments, a SHA-256 hash of the
 * serialized experiment flags, and a Valid bit; it is loaded from and saved to the data store
 * through a state persister. Saving runs in a fixed order: clear the path, check disk space,
 * suspend the GPU, sleep the VM, snapshot it, and kill it. The new shape is then held in memory
 * and committed only when HandleEmulatorExit reports a clean exit. ConsumeSnapshotIfAvailableAsync
 * stores the emulator arguments that shape hashing reads, so it has to run before a save. A run of
 * failed app launches turns snapshotting off until the next emulator exit.
 */
using Google.Hpe.HardwareInfo;
using Google.Hpe.Service.SystemCompatibility;
using Google.Hpe.Service.SystemSettings;
using Google.Hpe.Service.V1;
using Google.Hpe.Service.UserData;
using Google.Hpe.Utils;
using Google.Play.Games.DataStore;
using Google.Play.Games.HardwareAssessor;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Ipc;
using Google.Protobuf;
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using static Google.Hpe.Service.KiwiEmulator.Stopping.Types;
using static Google.Play.Games.Metrics.VmSnapshotFailureDetails.Types;
using HypervisorType = Google.Play.Games.HardwareAssessor.HypervisorType;

namespace Google.Hpe.Service.KiwiEmulator
{
    /// <summary>
    /// Implements both the production interface and a test interface; the test members forward to
    /// the private handlers and wait for the persisted state to go idle.
    /// </summary>
    public sealed class KiwiEmulatorSnapshotController : IKiwiEmulatorSnapshotControllerTestInterface, IKiwiEmulatorSnapshotController, IDisposable
    {
        public KiwiEmulatorSnapshotController(
            IKiwiEmulator kiwiEmulator,
            IUserDataModule userDataModule,
            IDataStore dataStore,
            IStatePersister statePersister,
            IIoOperations ioOperations,
            IRecorderLogger recorderLogger,
            IAvailableDiskSpaceMonitor diskSpaceMonitor,
            IStateObservable<KiwiEmulatorState> kiwiEmulatorState,
            IHypervisorController hypervisorController,
            IHardwareCompatibilityLib hardwareCompatibilityLib)
        {
            // The SHA-256 hasher is built on the thread pool. CreateShapeProtoAsync awaits this
            // task before each hash, so every shape is hashed with the same instance.
            _sha256HasherTask = Task.Run(() => SHA256.Create());
            _invalidationTokenSource = new CancellationTokenSource();
            _userDataModule = Require.NotNull(userDataModule);
            // The data store is only null-checked here. It is used just in this constructor, to
            // load the saved state and as the persister's save callback.
            Require.NotNull(dataStore);
            _recorderLogger = Require.NotNull(recorderLogger);
            // Not null-checked on purpose: with a null monitor, HasSufficientFreeDiskSpace reports
            // enough space.
            _diskSpaceMonitor = diskSpaceMonitor;
            _ioOperations = Require.NotNull(ioOperations);
            _kiwiEmulatorState = Require.NotNull(kiwiEmulatorState);
            _hypervisorController = Require.NotNull(hypervisorController);
            _kiwiEmulator = Require.NotNull(kiwiEmulator);
            _hardwareCompatibilityLib = Require.NotNull(hardwareCompatibilityLib);

            _invalidationToken = _invalidationTokenSource.Token;
            _snapshotModuleState = new MutableProtoObservable<SnapshotModuleState>(dataStore.Load<SnapshotModuleState>());
            // The persister gets the observable, dataStore.SaveAsync and the invalidation token.
            // Dispose cancels that token, which ends the persister's run.
            Require.NotNull(statePersister).Run(_snapshotModuleState, dataStore.SaveAsync, _invalidationToken);

            // Keeps track of whether each start was a restore. RecordAppLaunchResult stops the
            // emulator only in that case.
            _kiwiEmulator.EmulatorStarted += HandleEmulatorStarted;
        }

        private void HandleEmulatorStarted(object sender, EmulatorStartedArgs args)
        {
            _startedFromSnapshot = args.FromSnapshot;
        }

        async Task IKiwiEmulatorSnapshotControllerTestInterface.WaitUntilIdleAsync() =>
            await _snapshotModuleState.ForTests.WaitUntilIdleAsync();

        void IKiwiEmulatorSnapshotControllerTestInterface.HandleEmulatorStarted(object sender, EmulatorStartedArgs args)
        {
            HandleEmulatorStarted(sender, args);
        }

        /// <summary>
        /// The checks are tried in order and the first failure returns false: session disable, the
        /// feature flag for this variant, the hypervisor type, then AES support. For example, with
        /// isNexus true only EnableSnapshottingNexus is read, and EnableSnapshotting is ignored.
        /// </summary>
        public bool IsSnapshottingEnabled(bool isNexus)
        {
            if (_snapshottingDisabledForCurrentSession)
            {
                return false;
            }

            if (isNexus)
            {
                if (!_kiwiEmulator.ExperimentFlagCheckout.Features.KiwiEmulatorFeature.EnableSnapshottingNexus)
                {
                    return false;
                }
            }
            else
            {
                if (!_kiwiEmulator.ExperimentFlagCheckout.Features.KiwiEmulatorFeature.EnableSnapshotting)
                {
                    return false;
                }
            }

            // Snapshotting needs the hypervisor type Wmf; any other enabled type turns it off.
            if (_hypervisorController.EnabledHypervisorType != HypervisorType.Wmf)
            {
                return false;
            }

            // The AES encryption in Kiwi relies on the encryption hardware instruction
            if (!Retriever.IsVmSnapshottingSupported((_hardwareCompatibilityLib)))
            {
                _log.Info($"snapshotting: no AES-NI support. Skipping operation.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the snapshot directory path when a valid stored snapshot matches the current
        /// shape, and null otherwise.
        /// </summary>
        public async Task<string> ConsumeSnapshotIfAvailableAsync(string emulatorArgs, bool isNexus)
        {
            _recorderLogger.LogInstantEvent(BattlestarEventCode.SnapshotRestoreAttempted);

            // Stored before any early return, because CreateShapeProtoAsync reads it here and
            // again when a later save builds the pending shape.
            _emulatorArgs = emulatorArgs;

            SnapshotModuleState storedShapeProto = _snapshotModuleState.GetCurrentState();

            if (!storedShapeProto.Valid)
            {
                _log.Info($"Stored snapshot is not valid. Skipping.");

                WriteRestoreFailedMetric(RestoreSnapshotFailureReason.StoredSnapshotIsNotValid);

                return null;
            }

            // The stored snapshot is marked invalid as soon as it has been seen as valid, before
            // the enabled and compatibility checks. Each saved snapshot is therefore offered at
            // most once, even when this call returns its path.
            InvalidateSnapshot();
            if (!IsSnapshottingEnabled(isNexus))
            {
                return null;
            }

            // Create current snapshot shape proto
            SnapshotModuleState currentShapeProto = await CreateShapeProtoAsync();

            // Validate snapshot
            if (!IsSnapshotCompatible(storedShapeProto, currentShapeProto))
            {
                _log.Warn($"Found snapshot but it was incompatible. Marking it invalid.");
                InvalidateSnapshot();
                return null;
            }

            _log.Info($"Consumed snapshot.");
            _recorderLogger.LogInstantEvent(BattlestarEventCode.SnapshotRestoreSucceeded);
            // The path comes from the user data root, so it is null when that root is empty.
            return GetSnapshotPath();
        }

        private void InvalidateSnapshot()
        {
            using (_snapshotModuleState.Mutate(out var snapshotModuleState))
            {
                snapshotModuleState.Valid = false;
            }
        }

        /// <summary>
        /// Returns true only when every step succeeds and the VM then exits with a Healthy status.
        /// A failing step logs, usually records a failure reason, and returns false without running
        /// the later steps.
        /// </summary>
        public async Task<bool> TakeSnapshotAndExitEmulatorAsync()
        {
            _recorderLogger.LogInstantEvent(BattlestarEventCode.SnapshotSaveAttempted);

            string snapPath = GetSnapshotPath();
            if (string.IsNullOrEmpty(snapPath))
            {
                _log.Warn($"failed to get snapshot path");
                return false;
            }

            // Deletes any earlier snapshot directory, so the VM writes into a path with no old
            // files. A missing directory counts as success.
            if (!ClearSnapshotPath(snapPath))
            {
                return false;
            }

            if (!SufficientFreeDiskSpace())
            {
                return false;
            }

            if (!await SleepGpuAsync())
            {
                return false;
            }

            if (!await SleepVmAsync())
            {
                _log.Warn($"VM failed to sleep.");
                WriteSnapshotFailedMetric(SnapshotFailureReason.VmFailedToSleep);
                return false;
            }

            if (!await SnapshotVmAsync(snapPath))
            {
                _log.Warn($"VM failed to snapshot.");
                WriteSnapshotFailedMetric(SnapshotFailureReason.VmFailedToSnapshot);
                return false;
            }

            if (!await KillVmAsync())
            {
                _log.Warn($"VM kill failed.");
                WriteSnapshotFailedMetric(SnapshotFailureReason.VmFailedToKill);
                return false;
            }

            // Start to invalidate snapshot.
            if (!await SetSnapshotCompletePendingExitAsync())
            {
                _log.Warn($"Failed to mark snapshot pending.");
                return false;
            }

            // The kill IPC only confirms the request was sent. Success is decided by the VM's
            // observed exit state.
            return await DidVmExitCleanlyAsync();
        }

        /// <summary>
        /// Waits up to 30 seconds for a not-running state whose last health status is known.
        /// killSuccess is rewritten on each evaluation of the predicate, so after a match it holds
        /// whether that final state was Healthy. Any other known status yields false and a
        /// VmCleanKillFailed metric.
        /// </summary>
        private async Task<bool> DidVmExitCleanlyAsync()
        {
            // wait for VM to exit
            bool killSuccess = false;
            if (!await _kiwiEmulatorState.WaitUntil(state =>
            {
                var isNotRunningState = state.NotRunning;
                killSuccess = isNotRunningState?.LastKnownHealthStatus == HealthStatus.Healthy;
                // VM met timeout conditions. In any case, VM is not running.
                return state.IsNotRunning()
                    && isNotRunningState != null
                    && isNotRunningState.LastKnownHealthStatus != HealthStatus.Unknown;
            }, _snapshotKillTimeout))
            {
                _log.Warn($"timed out waiting for VM to exit after snapshot was taken");
                WriteSnapshotFailedMetric(SnapshotFailureReason.VmFailedToExitAfterSnapshotTakenAbnormally);
                return false;
            }

            if (!killSuccess)
            {
                _log.Warn($"VM kill IPC succeeded, but VM shutdown was not clean.");
                WriteSnapshotFailedMetric(SnapshotFailureReason.VmCleanKillFailed);
            }

            return killSuccess;
        }

        /// <summary>
        /// Every exit clears the launch-failure count and the session disable. The pattern `Killed
        /// or Snapshot` binds before `&amp;&amp;`, so both methods need exit code 0. For example,
        /// Killed with code 1 drops the pending shape, while Snapshot with code 0 commits it.
        /// </summary>
        public void HandleEmulatorExit(EmulatorExitMethod exitMethod, int exitCode)
        {
            // Upon any emulator exit, the initial game/app launch attempt passed.
            Interlocked.Exchange(ref _consecutiveLaunchFailures, 0);
            _snapshottingDisabledForCurrentSession = false;

            // A VM that exits by itself after its snapshot (as it was asked to) exits by the Snapshot method.
            if (exitMethod is EmulatorExitMethod.Killed or EmulatorExitMethod.Snapshot && exitCode == 0)
            {
                MarkPendingSnapshotValid();
            }
            else
            {
                // Discards the pending shape, so a snapshot from this run is never committed.
                Interlocked.Exchange(ref _pendingSnapshotModuleState, null);
            }
        }

        /// <summary>
        /// If consecutive app launch failures after emulator start reach the threshold, disable
        /// snapshotting for the current emulator session.
        /// </summary>
        /// <remarks>
        /// We disable for the current emulator session only because snapshotting is critical path
        /// and shouldn't affect the overall success rate. Don't keep it disabled because they might
        /// be due to faulty existing assets, which would get better when updated.
        /// </remarks>
        public void RecordAppLaunchResult(bool success)
        {
            // A success resets the streak, so only consecutive failures count toward the
            // threshold.
            if (success)
            {
                Interlocked.Exchange(ref _consecutiveLaunchFailures, 0);
                return;
            }

            // Incremented atomically, since results may be reported from several threads. The
            // count is not reset at the threshold: with a threshold of 3, the third failure and
            // every later one without a success or exit repeat the disable, the event and, for
            // restored starts, the stop.
            var currentCount = Interlocked.Increment(ref _consecutiveLaunchFailures);
            if (currentCount >= ConsecutiveLaunchFailuresToDisableSnapshotting)
            {
                _log.Warn($"Consecutive app launch failures ({currentCount}) reached threshold.",
                    $"Disabling snapshotting for the current emulator session.");
                _snapshottingDisabledForCurrentSession = true;
                _recorderLogger.LogInstantEvent(BattlestarEventCode.SnapshotConsecutiveLaunchFailuresReachedThreshold);

                if (_startedFromSnapshot)
                {
                    // There are transient errors that can cause launch attempt to fail. Only stop the VM if this is the suspect case.
                    _log.Warn($"There were multiple failed game launch attempts on a restored snapshot. ",
                        $"Stopping the emulator.");
                    // StopAsync is not awaited, so this method returns before the emulator stops.
                    _kiwiEmulator.StopAsync(StoppingReason.SnapshotAppLaunchReachedMaximumRetries, 0);
                }
            }
        }

        /// <summary>
        /// Cancelling the source ends the persister's run. It also cancels any GPU, sleep or
        /// snapshot wait in progress through their linked token sources, which then report as
        /// timeouts.
        /// </summary>
        public void Dispose()
        {
            _invalidationTokenSource.Cancel();
        }

        /// <summary>
        /// Required space is the VM memory size plus a 2 MB metadata buffer, and the monitor must
        /// still report Normal after that usage. Example: a 4096 MB VM asks about 4098 MB.
        /// </summary>
        public bool HasSufficientFreeDiskSpace()
        {
            if (_diskSpaceMonitor == null)
            {
                // For testing
                return true;
            }

            // A missing VM state, memory state or size anywhere in the chain yields null, and the
            // check fails.
            ulong? vmMemorySizeMb = _kiwiEmulatorState.GetCurrentState().KiwiVmState?.MemoryState?.VmMemorySizeMb;
            if (vmMemorySizeMb == null)
            {
                _log.Warn($"failed to get VM memory size when checking for snapshot space.");
                return false;
            }

            // Actual usage per experiment.
            ulong usageMegabytes = vmMemorySizeMb.Value + _snapshotMetadataBufferSpaceMb;
            return _diskSpaceMonitor.GetLevelAfterAdditionalUsage(usageMegabytes) == AvailableDiskSpaceLevel.Normal;
        }

        private bool SufficientFreeDiskSpace()
        {
            if (HasSufficientFreeDiskSpace())
            {
                _log.Info($"found sufficient disk space for a snapshot.");
                return true;
            }

            _log.Warn($"insufficient free disk space for snapshotting. Skipping.");
            WriteSnapshotFailedMetric(SnapshotFailureReason.InsufficientFreeDiskSpace);
            return false;
        }

        /// <summary>
        /// The token is linked to the invalidation token and cancels after 10 seconds. Either cause
        /// surfaces as OperationCanceledException and is recorded as GpuTimedOutOnSleep.
        /// </summary>
        private async Task<bool> SleepGpuAsync()
        {
            CancellationTokenSource sleepTimeoutSource = _invalidationToken.CreateLinkedCancellationTokenSource();
            sleepTimeoutSource.CancelAfter(_gpuSleepResponseTimeout);
            try
            {
                if (!await _kiwiEmulator.GpuControlCommUnit.Controller.SuspendAsync(sleepTimeoutSource.Token))
                {
                    _log.Warn($"GPU failed to sleep.");
                    WriteSnapshotFailedMetric(SnapshotFailureReason.GpuFailedToSleep);
                    return false;
                }
            }
            catch (OperationCanceledException)
            {
                _log.Warn($"GPU timed out trying to sleep.");
                WriteSnapshotFailedMetric(SnapshotFailureReason.GpuTimedOutOnSleep);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The reply arrives as an event, separate from the request call. A TaskCompletionSource
        /// bridges the two, and the handler is attached before sending so that an early reply is
        /// not lost.
        /// </summary>
        private async Task<bool> SleepVmAsync()
        {
            // Start listening for VM sleep responses before sending the request.
            TaskCompletionSource<bool> sleepVmCompleted = new TaskCompletionSource<bool>();
            void SleepVmResponseReceivedHandler(object sender, SleepVmResponse response)
            {
                // The first reply wins; a later one cannot change the result and is logged as an
                // error.
                if (!sleepVmCompleted.TrySetResult(response.Success))
                {
                    _log.Error($"VM sleep result already set.");
                }
            };

            CancellationTokenSource sleepCts = _invalidationToken.CreateLinkedCancellationTokenSource();
            sleepCts.CancelAfter(_sleepResponseTimeout);
            // On timeout or Dispose the completion source is cancelled. The WaitAsync below then
            // throws OperationCanceledException, which returns false.
            sleepCts.Token.Register(() => sleepVmCompleted.TrySetCanceled());

            try
            {
                _kiwiEmulator.KiwiVmCommUnit.SleepVmResponseReceived += SleepVmResponseReceivedHandler;
                // RequestAsync returning false means the request was not delivered, so no reply
                // will come.
                if (!await _kiwiEmulator.KiwiVmCommUnit.Controller.RequestAsync<SleepVmRequest, EmptyResponse>(IpcMethods.SleepVmRequest, new SleepVmRequest()))
                {
                    _log.Warn($"Failed to send VM sleep request.");
                    return false;
                }

                // The result is the Success flag from the VM's SleepVmResponse.
                return await sleepVmCompleted.Task.WaitAsync(sleepCts.Token);
            }
            catch (OperationCanceledException)
            {
                _log.Warn($"Timed out waiting for VM sleep reply.");
                return false;
            }
            finally
            {
                // Detached on every path, so a late reply cannot reach a completion source that is
                // no longer awaited.
                _kiwiEmulator.KiwiVmCommUnit.SleepVmResponseReceived -= SleepVmResponseReceivedHandler;
            }
        }

        /// <summary>
        /// Uses the same event-plus-completion-source pattern as SleepVmAsync, with the snapshot
        /// path in the request.
        /// </summary>
        private async Task<bool> SnapshotVmAsync(string snapPath)
        {
            // Start listening for VM snapshot responses before sending the request.
            TaskCompletionSource<bool> snapshotVmCompleted = new TaskCompletionSource<bool>();

            void SnapshotVmResponseReceivedHandler(object sender, SnapshotVmResponse response)
            {
                if (!snapshotVmCompleted.TrySetResult(response.Success))
                {
                    _log.Error($"VM snapshot result already set.");
                }
            }

            CancellationTokenSource snapshotCts = _invalidationToken.CreateLinkedCancellationTokenSource();
            // The timeout comes from an experiment flag in milliseconds. A value of 0 makes
            // CancelAfter cancel at once, so the wait fails right away.
            long timeoutMs = _kiwiEmulator.ExperimentFlagCheckout.Features.KiwiEmulatorFeature.SnapshotResponseTimeoutMs;
            snapshotCts.CancelAfter(TimeSpan.FromMilliseconds(timeoutMs));
            snapshotCts.Token.Register(() => snapshotVmCompleted.TrySetCanceled());

            SnapshotVmRequest request = new SnapshotVmRequest
            {
                SnapshotPath = snapPath
            };

            try
            {
                _kiwiEmulator.KiwiVmCommUnit.SnapshotVmResponseReceived += SnapshotVmResponseReceivedHandler;
                if (!await _kiwiEmulator.KiwiVmCommUnit.Controller.RequestAsync<SnapshotVmRequest, EmptyResponse>(IpcMethods.SnapshotVmRequest, request))
                {
                    _log.Warn($"Failed to send VM snapshot request.");
                    return false;
                }

                return await snapshotVmCompleted.Task.WaitAsync(snapshotCts.Token);
            }
            catch (OperationCanceledException)
            {
                _log.Warn($"Timed out waiting for VM snapshot reply.");
                return false;
            }
            finally
            {
                _kiwiEmulator.KiwiVmCommUnit.SnapshotVmResponseReceived -= SnapshotVmResponseReceivedHandler;
            }
        }

        /// <summary>
        /// Only confirms the kill request was sent; DidVmExitCleanlyAsync confirms the exit.
        /// </summary>
        private async Task<bool> KillVmAsync()
        {
            if (!await _kiwiEmulator.KiwiVmCommUnit.Controller.RequestAsync<KillVmRequest, EmptyResponse>(IpcMethods.KillVmRequest, new KillVmRequest()))
            {
                _log.Warn($"Failed to send VM kill request.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Equals compares every field, Valid included. When the shapes differ, each mismatched
        /// hash adds its own reason. If both hashes match but another field differs, the metric is
        /// written with no reasons.
        /// </summary>
        private bool IsSnapshotCompatible(SnapshotModuleState storedShape, SnapshotModuleState currentShape)
        {
            if (!storedShape.Valid)
            {
                return false;
            }

            if (storedShape.Equals(currentShape))
            {
                return true;
            }

            _log.Warn($"stored snapshot is invalid: expected {currentShape}",
                $" but found {storedShape}");

            var failureReasons = new List<RestoreSnapshotFailureReason>();

            if (storedShape.CliArgsHash != currentShape.CliArgsHash)
            {
                failureReasons.Add(RestoreSnapshotFailureReason.SnapshotArgsMismatch);
                _log.Warn($"snapshot shapes had mismatched CLI args hash.");
            }
            if (storedShape.PhenotypeFlagsHash != currentShape.PhenotypeFlagsHash)
            {
                failureReasons.Add(RestoreSnapshotFailureReason.SnapshotPhenotypeFlagsMismatch);
                _log.Warn($"snapshot shapes had mismatched phenotype flags hash.");
            }

            WriteRestoreFailedMetric(failureReasons.ToArray());

            return false;
        }

        /// <summary>
        /// A null shape means the emulator args could not be encoded, and the save is reported as
        /// failed.
        /// </summary>
        private async Task<bool> SetSnapshotCompletePendingExitAsync()
        {
            var shape = await CreateShapeProtoAsync();
            if (shape == null)
            {
                return false;
            }

            // Held in memory only; it becomes the persisted state in MarkPendingSnapshotValid when
            // HandleEmulatorExit sees a kill or snapshot exit with exit code 0. Any other exit drops it, so a
            // snapshot taken before an unclean shutdown is never trusted.
            _pendingSnapshotModuleState = shape;

            _log.Info($"snapshot is valid pending VM exit");
            return true;
        }

        /// <summary>
        /// Called from HandleEmulatorExit. The atomic swap takes the pending shape and clears it in
        /// one step, so a shape is committed at most once.
        /// </summary>
        private void MarkPendingSnapshotValid()
        {
            SnapshotModuleState pending = Interlocked.Exchange(ref _pendingSnapshotModuleState, null);
            if (pending == null)
            {
                // This happens when a new VM is started before MarkPendingSnapshotValid is called.
                _log.Error($"attempted to mark snapshot valid, but no snapshot is pending");
            }
            else
            {
                // Commit replaces the stored state with the pending shape, whose Valid is true,
                // making it available to the next ConsumeSnapshotIfAvailableAsync.
                _snapshotModuleState.Commit(pending);
                _log.Info($"snapshot marked valid");
                _recorderLogger.LogInstantEvent(BattlestarEventCode.SnapshotSaveSucceeded);
            }
        }

        /// <summary>
        /// Requires _emulatorArgs to be set by ConsumeSnapshotIfAvailableAsync. The args are
        /// trimmed, so values that differ only in leading or trailing whitespace hash the same.
        /// BitConverter.ToString writes the 32-byte digest as hyphen-separated hex pairs.
        /// </summary>
        private async Task<SnapshotModuleState> CreateShapeProtoAsync()
        {
            string commandlineHash = "";
            try
            {
                commandlineHash = BitConverter.ToString((await _sha256HasherTask).ComputeHash(Encoding.UTF8.GetBytes(_emulatorArgs.Trim())));
            }
            catch (EncoderFallbackException e)
            {
                _log.Error($"failed to convert CLI args to string: {e}");
                return null;
            }

            // The whole flag checkout is serialized with protobuf before hashing, so any flag
            // change produces a new shape and an incompatible snapshot.
            var flagProtoHash = BitConverter.ToString((await _sha256HasherTask).ComputeHash(_kiwiEmulator.ExperimentFlagCheckout.ToByteArray()));

            return new SnapshotModuleState
            {
                CliArgsHash = commandlineHash,
                PhenotypeFlagsHash = flagProtoHash,
                Valid = true
            };
        }

        /// <summary>
        /// Records save-step failures in the SnapshotFailureReasons field of the failure details.
        /// </summary>
        private void WriteSnapshotFailedMetric(params SnapshotFailureReason[] reasons)
        {
            _recorderLogger.LogInstantEvent(
                BattlestarEventCode.SnapshotSaveFailed,
                new RecordDetails { VmSnapshotFailureDetails = new VmSnapshotFailureDetails { SnapshotFailureReasons = { reasons } } });
        }

        /// <summary>
        /// Restore failures use the same SnapshotSaveFailed event code and are told apart by the
        /// RestoreFailureReasons field.
        /// </summary>
        private void WriteRestoreFailedMetric(params RestoreSnapshotFailureReason[] reasons)
        {
            _recorderLogger.LogInstantEvent(
                BattlestarEventCode.SnapshotSaveFailed,
                new RecordDetails { VmSnapshotFailureDetails = new VmSnapshotFailureDetails { RestoreFailureReasons = { reasons } } });
        }

        /// <summary>
        /// Any exception from the existence check or the recursive delete is reported as
        /// SnapPathInvalid and fails the save.
        /// </summary>
        private bool ClearSnapshotPath(string snapPath)
        {
            try
            {
                if (_ioOperations.DirectoryExists(snapPath))
                {
                    _ioOperations.DeleteDirectory(snapPath, /*recursive=*/ true);
                }
                return true;
            }
            catch (Exception e)
            {
                _log.Warn($"failed to clear snapshot directory: {e}");
                WriteSnapshotFailedMetric(SnapshotFailureReason.SnapPathInvalid);
                return false;
            }
        }

        /// <summary>
        /// Both save and restore use this one fixed "snapshot" folder under the user data root.
        /// </summary>
        private string GetSnapshotPath()
        {
            string userDataRootPath = _userDataModule.UserDataRootPath;
            if (!string.IsNullOrEmpty(userDataRootPath))
            {
                return Path.Combine(userDataRootPath, "snapshot");
            }

            return null;
        }
        /// <summary>
        /// Written by plain assignment after a save, and swapped atomically on exit. A null value
        /// means no save is waiting to be committed.
        /// </summary>
        private SnapshotModuleState _pendingSnapshotModuleState;
        private static readonly Logger _log = Logger.ForEnclosingType();
        private static readonly TimeSpan _sleepResponseTimeout = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan _gpuSleepResponseTimeout = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan _snapshotKillTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Extra space added to the VM memory size when checking free disk space.
        /// </summary>
        private static readonly ulong _snapshotMetadataBufferSpaceMb = 2u;

        // Consecutive launch failure count culled from throughout the emulator start attempt, whether for snapshot
        // or just the default cold start.
        private const int ConsecutiveLaunchFailuresToDisableSnapshotting = 3;
        /// <summary>
        /// Changed only through Interlocked calls.
        /// </summary>
        private int _consecutiveLaunchFailures = 0;
        private string _emulatorArgs;
        // In case the initial snapshot restore fails, disable snapshotting for the remainder of the current emulator
        // session. We don't want to disable it for the next session (ie writing to UserData) because the next session
        // might be 'fixed' by the game/app update.
        private volatile bool _snapshottingDisabledForCurrentSession = false;
        /// <summary>
        /// Set on each EmulatorStarted event and read from launch-result reports.
        /// </summary>
        private volatile bool _startedFromSnapshot = false;

        private readonly IKiwiEmulator _kiwiEmulator;
        private readonly IUserDataModule _userDataModule;
        private readonly IHardwareCompatibilityLib _hardwareCompatibilityLib;
        private readonly IRecorderLogger _recorderLogger;
        /// <summary>
        /// The persisted snapshot shape. It is changed only through Mutate and Commit, so the
        /// persister sees every change.
        /// </summary>
        private readonly MutableProtoObservable<SnapshotModuleState> _snapshotModuleState;
        private readonly IIoOperations _ioOperations;
        private readonly IAvailableDiskSpaceMonitor _diskSpaceMonitor;
        private readonly Task<SHA256> _sha256HasherTask;
        private readonly IStateObservable<KiwiEmulatorState> _kiwiEmulatorState;
        private readonly IHypervisorController _hypervisorController;
        /// <summary>
        /// Its token is shared by the persister and all the linked timeout sources in this class.
        /// </summary>
        private readonly CancellationTokenSource _invalidationTokenSource;
        private readonly CancellationToken _invalidationToken;
    }
}

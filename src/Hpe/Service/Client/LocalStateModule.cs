/*
 * Maintains a single LocalState protobuf that describes this machine and emulator to a client, and
 * pushes every new version of it over IPC. Once the flags controller and hardware provider are
 * available, initialization builds a default state from the current instance and installer states,
 * then waits briefly for Vulkan, graphics policy and hardware probes to fill in more fields. After
 * that, twelve upstream observables are combined and each combined value is applied through a
 * chain of updater methods that edit the state in place and report whether anything changed. A
 * caller starts syncing with StartSyncAndWaitForFirstStateAsync, which returns once the first
 * state has been dispatched. The active instance and the server trigger token are held in their
 * own observables so that they join the same upstream combination.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Client.V1;
using Google.Hpe.HardwareInfo;
using Google.Hpe.HardwareInfo.Vulkan;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.EmulatorInstaller;
using Google.Hpe.Service.Emulator;
using Google.Hpe.Service.GpuDriverNudges;
using Google.Hpe.Service.Instances;
using Google.Hpe.Service.Ipc;
using Google.Hpe.Service.RuntimeSettings;
using Google.Hpe.Service.SelfUpdate;
using Google.Hpe.Service.SystemCompatibility;
using Google.Hpe.Service.SystemSettings;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.HardwareAssessor;
using Google.Play.Games.Ipc;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.AndroidUsers.API;
using Google.Play.Games.Service.CrashUploader.Api;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Games.Service.GoogleDesktopServices.PcId;
using Google.Play.Games.Service.HardwareInfo.API;
using Google.Play.Games.Service.Ipc;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Service.Recorder.API;
using Google.Play.Games.OmahaInteg;
using HypervisorType = Google.Play.Games.HardwareAssessor.HypervisorType;
using OperatingSystem = Google.Hpe.HardwareInfo.OperatingSystem;

namespace Google.Hpe.Service.Client
{
    /// <summary>
    /// Module bound to the Visible and GooglePlayGames stages; the test interface lets tests wait
    /// for initialization and drain pending state propagation.
    /// </summary>
    public sealed class LocalStateModule : Module<BssStages.Visible, BssStages.GooglePlayGames>, ILocalStateModuleTestInterface, ILocalStateModule
    {
        private readonly Accounts.IAccountsModule _accountsModule;
        private readonly IAndroidUsersModule _androidUsersModule;
        private readonly IDelayerLite _delayer;
        private readonly IDriveInfoModule _driveInfoModule;
        private readonly IEmulatorModule _emulatorModule;
        private readonly EmulatorInstaller.IEmulatorInstallerModule _emulatorInstallerModule;
        private readonly GpuDriverNudges.IGpuDriverNudgesModule _gpuDriverNudgesModule;
        private readonly IHardwareInfoModule _hardwareInfoModule;
        private readonly Instances.IInstancesModule _instancesModule;
        private readonly RuntimeSettings.IRuntimeSettingsModule _runtimeSettingsModule;
        private readonly SelfUpdate.ISelfUpdateModule _selfUpdateModule;
        private readonly SystemCompatibility.ISystemCompatibilityModule _systemCompatibilityModule;
        private readonly SystemSettings.ISystemSettingsModule _systemSettingsModule;
        private readonly IGdsPcIdModule _gdsPcIdModule;
        private readonly IRecorderLogger _recorderLogger;
        /// <summary>
        /// Optional; when absent, drive enumeration failures are only logged and no simulated crash
        /// is recorded.
        /// </summary>
        private readonly IBssCrashReporter? _bssCrashReporter;
        private readonly Scope _operationScope;
        /// <summary>
        /// Created in InitializeModuleAsync and null before it; the probe updates and the IPC
        /// sender all mutate or read this one observable, so it must exist before any of them run.
        /// </summary>
        private MutableProtoObservable<LocalState>? _localStateObservable;
        /// <summary>
        /// Seeded with the flags controller's token at initialization and updated from the
        /// flags-refreshed event, so token changes reach the upstream combination like any other
        /// state.
        /// </summary>
        private MutableObservable<string?>? _serverTriggerTokenObservable;
        /// <summary>
        /// Assigned at initialization; the null-forgiving default means any use before
        /// InitializeModuleAsync has run would fail.
        /// </summary>
        private IPhenotypeFlagsController _phenotypeFlagsController = null!;
        private IHardwareProvider _hardwareProvider = null!;
        /// <summary>
        /// Built only after the local state and token observables exist, because its combination
        /// reads the token observable.
        /// </summary>
        private IAsyncObservable<UpstreamStates>? _upstreamStatesObservable;

        /// <summary>
        /// Every dependency except the crash reporter is required; the phenotype module is checked
        /// but not stored, since only its flags controller is used, and only through the operation
        /// scope.
        /// </summary>
        public LocalStateModule(
            Accounts.IAccountsModule accountsModule,
            IAndroidUsersModule androidUsersModule,
            IDelayerLite delayer,
            IDriveInfoModule driveInfoModule,
            IEmulatorModule emulatorModule,
            EmulatorInstaller.IEmulatorInstallerModule emulatorInstallerModule,
            GpuDriverNudges.IGpuDriverNudgesModule gpuDriverNudgesModule,
            IHardwareInfoModule hardwareInfoModule,
            Instances.IInstancesModule instancesModule,
            IPhenotypeModule phenotypeModule,
            IRecorderModule recorderModule,
            RuntimeSettings.IRuntimeSettingsModule runtimeSettingsModule,
            SelfUpdate.ISelfUpdateModule selfUpdateModule,
            SystemCompatibility.ISystemCompatibilityModule systemCompatibilityModule,
            SystemSettings.ISystemSettingsModule systemSettingsModule,
            IGdsPcIdModule gdsPcIdModule,
            IBssCrashReporter? bssCrashReporter = null)
        {
            _accountsModule = Require.NotNull(accountsModule);
            _androidUsersModule = Require.NotNull(androidUsersModule);
            _delayer = Require.NotNull(delayer);
            _driveInfoModule = Require.NotNull(driveInfoModule);
            _emulatorModule = Require.NotNull(emulatorModule);
            _emulatorInstallerModule = Require.NotNull(emulatorInstallerModule);
            _gpuDriverNudgesModule = Require.NotNull(gpuDriverNudgesModule);
            _hardwareInfoModule = Require.NotNull(hardwareInfoModule);
            _instancesModule = Require.NotNull(instancesModule);
            _ = Require.NotNull(phenotypeModule);
            _runtimeSettingsModule = Require.NotNull(runtimeSettingsModule);
            _systemCompatibilityModule = Require.NotNull(systemCompatibilityModule);
            _systemSettingsModule = Require.NotNull(systemSettingsModule);
            _selfUpdateModule = Require.NotNull(selfUpdateModule);
            _gdsPcIdModule = Require.NotNull(gdsPcIdModule);
            // Only the recorder's global logger is kept; the module itself is not referenced
            // again.
            _recorderLogger = Require.NotNull(recorderModule).GlobalRecorderLogger;
            _bssCrashReporter = bssCrashReporter;
            // The scope ties initialization and operation to the flags controller and hardware
            // provider: InitializeModuleAsync receives both values and must finish before
            // OperateModuleAsync runs, and the scope's invalidation token later bounds the IPC
            // sync.
            _operationScope = WhenActive(
                phenotypeModule.FlagsController,
                _systemSettingsModule.HardwareProvider)
                .After(InitializeModuleAsync)
                .AsyncCall(OperateModuleAsync);
        }

        /// <summary>
        /// Sentinel meaning no active instance; null passed to SetActiveInstance is replaced by it,
        /// and GetActiveAndroidUser returns no user for it.
        /// </summary>
        private static readonly InstanceId _noInstanceId = new InstanceId("NO_INSTANCE");

        /// <summary>
        /// Shared empty device info used both as the cleared value and as the comparison baseline;
        /// it is only ever cloned into a state, never assigned directly, so in-place edits of a
        /// state cannot alter it.
        /// </summary>
        private static readonly AndroidDeviceInfo _defaultAndroidDeviceInfo = new AndroidDeviceInfo();

        /// <summary>
        /// Used when the flag-provided timeout is zero or its feature is absent, for example a
        /// missing ClientFeature gives 0 ms and therefore a one-second wait.
        /// </summary>
        internal static readonly TimeSpan LocalStateDefaultValueTimeoutFallback = TimeSpan.FromSeconds(1);

        private static readonly Logger _log = Logger.ForEnclosingType();
        /// <summary>
        /// Starts at the sentinel so the first upstream combination already has a value for the
        /// active instance.
        /// </summary>
        private readonly MutableProtoObservable<InstanceId> _activeInstanceId = new MutableProtoObservable<InstanceId>(
            _noInstanceId);
        /// <summary>
        /// Accumulates machine tier, graphics API and CPU, GPU, memory and OS figures across
        /// several updates; each update re-encodes the whole object to base64 into
        /// SystemPerformanceInfo, so later updates keep the fields written by earlier ones.
        /// </summary>
        private readonly PerformanceCharacteristics _performanceCharacteristics = new PerformanceCharacteristics();
        Task ILocalStateModuleTestInterface.WaitForInitializationAsync() => _operationScope.WaitForActivationAsync();

        /// <summary>
        /// Processing upstream states mutates the local state, so both observables are drained in
        /// turn until neither wait reports that it did work; a single pass could leave a local
        /// change queued behind an upstream one.
        /// </summary>
        async Task ILocalStateModuleTestInterface.ProcessLocalStateChangesAsync()
        {
            bool upstreamStatesStateChanged;
            bool localStateChanged;
            do
            {
                upstreamStatesStateChanged = await _upstreamStatesObservable!.ForTests.WaitUntilIdleAsync();
                localStateChanged = await _localStateObservable!.ForTests.WaitUntilIdleAsync();
            }
            while (upstreamStatesStateChanged || localStateChanged);
        }

        private async Task InitializeModuleAsync(
            IPhenotypeFlagsController phenotypeFlagsController,
            IHardwareProvider hardwareProvider,
            CancellationToken cancelToken)
        {
            (_phenotypeFlagsController, _hardwareProvider) = (phenotypeFlagsController, hardwareProvider);
            // Seeding with the current token keeps ForwardPhenotypeFlagChanges from committing a
            // token that was already in place at start.
            _serverTriggerTokenObservable = new MutableObservable<string?>(
                _phenotypeFlagsController.ServerTriggerToken);
            // Both snapshots are taken before the observable exists so the default state already
            // reflects current instances and installer progress rather than empty values.
            InstancesModuleState instancesModuleState = await _instancesModule.ObservableState
                .GetCurrentStateAsync(cancelToken);
            EmulatorInstallerState emulatorInstallerState =
                await _emulatorInstallerModule.State.GetCurrentStateAsync(cancelToken);
            _localStateObservable = new MutableProtoObservable<LocalState>(
                DefaultLocalState(instancesModuleState, emulatorInstallerState));
            // This must follow creation of the local state observable, because the three probe
            // tasks started inside it call Mutate on it.
            await WaitForAdditionalLocalStateOrTimeoutAsync(cancelToken);
            _upstreamStatesObservable = CreateUpstreamObservable();
        }

        /// <summary>
        /// Subscribes to flag refreshes for as long as the module operates; the infinite delay ends
        /// only by cancellation, and the finally block detaches the handler so no refresh is
        /// forwarded after the scope ends.
        /// </summary>
        private async Task OperateModuleAsync(CancellationToken cancelToken)
        {
            _phenotypeFlagsController.OnFlagsRefreshed += ForwardPhenotypeFlagChanges;
            try
            {
                await Task.Delay(Timeout.InfiniteTimeSpan, cancelToken);
            }
            finally
            {
                _phenotypeFlagsController.OnFlagsRefreshed -= ForwardPhenotypeFlagChanges;
            }
        }

        public async Task StartSyncAndWaitForFirstStateAsync(
            IIpcDispatcher<Datagram> ipcDispatcher,
            CancellationToken cancelToken)
        {
            // Linking the scope's invalidation token with the caller's token lets the wait below
            // end when either the module shuts down or the caller gives up.
            using var linkedToken = LinkedCancellationToken.Create(_operationScope.InvalidationToken, cancelToken);

            // Continuations are run asynchronously so that completing the source from the sending
            // loop does not run the caller's code inline on that loop.
            TaskCompletionSource<bool> initialStateSent = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // The sending work is started without awaiting it; it runs under the operation scope
            // and is cancelled with the caller's token, while only the first-state signal is
            // awaited here.
            _ = WhenActive(_operationScope)
                .AsyncCall(ct => StartSendingLocalStateAsync(ipcDispatcher, initialStateSent, ct))
                .WithCancellation(cancelToken);
            // Returns once the first LocalState has been dispatched over IPC, not when the client
            // has acknowledged it, since requests are fire-and-forget.
            _ = await initialStateSent.WaitAsOwnerAsync(linkedToken.Token);
        }

        /// <summary>
        /// Holding the observable's sync root makes the compare-and-commit atomic, so two
        /// concurrent callers cannot both commit; a repeated call with the same id, or two nulls in
        /// a row, commits nothing and only logs.
        /// </summary>
        public void SetActiveInstance(InstanceId? instanceId)
        {
            using var lockScope = Lock.On(_activeInstanceId.SyncRoot);

            instanceId ??= _noInstanceId;
            if (_activeInstanceId.GetCurrentState() == instanceId)
            {
                _log.Info($"Active instance already set to {instanceId}");
            }
            else
            {
                _log.Info($"Setting active instance to {instanceId}");
                _activeInstanceId.Commit(instanceId);
            }
        }

        /// <summary>
        /// Runs the upstream observer and the IPC sender side by side under one combined token; the
        /// first updates the local state and the second forwards each new version, so neither alone
        /// produces client-visible changes.
        /// </summary>
        private Task StartSendingLocalStateAsync(
            IIpcDispatcher<Datagram> ipcDispatcher,
            TaskCompletionSource<bool> initialStateSentTcs,
            CancellationToken combinedCancelToken)
        {
            // Do NOT use 'await' inside this method; return the (possibly faulted) tasks directly so that at
            // least one will always be returned without waiting for the other.
            return Tasks.WhenAllCompletedOrAnyFaulted(
                ObserveUpstreamStatesAsync(combinedCancelToken),
                SendLocalStateUpdatesAsync(ipcDispatcher, initialStateSentTcs, combinedCancelToken));
        }

        /// <summary>
        /// Handler for the flags-refreshed event; it runs under the token observable's lock and
        /// commits only when the token text differs, so a refresh that leaves the token unchanged
        /// commits nothing upstream.
        /// </summary>
        private void ForwardPhenotypeFlagChanges(object? sender, EventArgs e)
        {
            using var lockScope = Lock.On(_serverTriggerTokenObservable!.SyncRoot);

            string? serverTriggerToken = _phenotypeFlagsController.ServerTriggerToken;
            if (_serverTriggerTokenObservable!.GetCurrentState() != serverTriggerToken)
            {
                _serverTriggerTokenObservable.Commit(serverTriggerToken);
            }
        }

        /// <summary>
        /// Forwards each latest local state to the client as a SyncLocalState request and completes
        /// the initial-state signal on the first iteration; it ends only when the enumeration ends
        /// or is cancelled.
        /// </summary>
        private async Task SendLocalStateUpdatesAsync(
            IIpcDispatcher<Datagram> ipcDispatcher,
            TaskCompletionSource<bool> initialStateSent,
            CancellationToken cancelToken)
        {
            await using var enumerator = _localStateObservable!.LatestChangesAsync(cancelToken).GetAsyncEnumerator();
            while (await enumerator.MoveNextAsync())
            {
                LocalState newState = enumerator.Current;

                // Fire-and-forget request; the response is ignored.
                _ = ipcDispatcher.Request(IpcMethods.SyncLocalState, new SyncLocalStateRequest
                {
                    LocalState = newState
                },
                _ => { });

                // Assure that the TCS is marked only when the initial state is reported.
                if (!initialStateSent.Task.IsCompleted)
                {
                    initialStateSent.TrySetResult(true);
                }
            }
        }

        private LocalState DefaultLocalState(InstancesModuleState instancesModuleState,
                                             EmulatorInstallerState emulatorInstallerState)
        {
            // Houdini support is read once from the hardware provider and is not revisited by any
            // upstream updater.
            bool hasSupportedCPUFeature = _hardwareProvider.IsHoudiniEnabled;

            // The assessed tier feeds only the encoded performance characteristics here; the
            // visible MachineTier field starts as Unknown and is set later from the system
            // compatibility state.
            Tier machineTier = _systemCompatibilityModule.AssessedMachineTier;
            _performanceCharacteristics.MachineTier = ConvertMachineTier(machineTier);

            // Fields that depend on upstream modules start in an unassessed or false form and are
            // filled in by the updaters once the upstream combination emits; the feature list
            // starts with only the GPU driver update feature.
            LocalState localState = new LocalState
            {
                AndroidDeviceInfo = _defaultAndroidDeviceInfo.Clone(),
                SystemCompatibilityInfo = new SystemCompatibilityInfo
                {
                    EmulatorInfo = new EmulatorInfo
                    {
                        SystemConfigured = false,
                        Initializing = false
                    },
                    HypervisorInfo = new HypervisorInfo
                    {
                        State = HypervisorInfo.Types.HypervisorState.Unassessed
                    },
                    MachineTier = SystemCompatibilityInfo.Types.MachineTier.Unknown,
                    HasEnoughCpuCores = false,
                    HasEnoughRam = false,
                    VirtualizationInfo = new VirtualizationInfo
                    {
                        State = VirtualizationInfo.Types.VirtualizationState.Unassessed
                    },
                    SupportsHoudini = hasSupportedCPUFeature,
                    CpuManufacturer = ConvertCpuManufacturer(_hardwareProvider.CpuManufacturer)
                },
                LocalExperimentInfo = new LocalExperimentInfo
                {
                    DynastyEnabled = true,
                    ServerTriggerToken = _phenotypeFlagsController.ServerTriggerToken ?? string.Empty,
                    StaticFlag =
                    {
                        new List<string>()
                    },
                    Features = new BattlestarFeatures
                    {
                        Features =
                        {
                            BattlestarFeatures.Types.Feature.GpuDriverUpdateFeature
                        }
                    },
                },
                InstallationInfo = new InstallationInfo(),
                SystemPerformanceInfo = new SystemPerformanceInfo
                {
                    EncodedPerformanceCharacteristics = _performanceCharacteristics.GetAsBase64String(),
                },
                RestartInfo = new RestartInfo
                {
                    ContinuationDeepLink = string.Empty,
                },
                InstanceInfo = new InstanceInfo(),
            };

            // Install locations are computed only here, at initialization; none of the upstream
            // updaters refresh them.
            localState.InstallLocations.Add(GetInstallLocations());

            // At initialization the active id is normally the sentinel, so this usually leaves the
            // cloned default device info in place.
            UpdateDeviceInfoFromActiveInstance(localState,
                _activeInstanceId.GetCurrentState(),
                instancesModuleState,
                _androidUsersModule.ObservableAndroidUsersState.GetCurrentState());
            // Applying the installer state now sets EmulatorInstallationInfo and adds or removes
            // the native process upgrade feature before the first state is sent.
            UpdateLocalStateFromEmulatorInstallerState(localState, emulatorInstallerState);

            return localState;
        }

        /// <summary>
        /// Returns an empty list when the PMI client feature is off or when drive enumeration
        /// throws, so a drive query failure never stops the default state from being built.
        /// </summary>
        private List<InstallLocation> GetInstallLocations()
        {
            if (!_phenotypeFlagsController.Flags.PmiClientFeature.EnablePmi)
            {
                return new List<InstallLocation>();
            }

            IEnumerable<VolumeInfo> fixedVolumes;
            try
            {
                fixedVolumes = _driveInfoModule.GetFixedVolumeInfo();
            }
            catch (Exception e)
            {
                // The full exception is logged and also reported as a simulated crash when a
                // reporter was supplied; the module keeps running with no install locations.
                _log.Error($"Error from DriveInfoModule: {e:full}");
                _bssCrashReporter?.RecordSimulatedCrash("Error from DriveInfoModule", e);
                return new List<InstallLocation>();
            }

            // Each fixed volume becomes one InstallLocation; trailing backslashes are stripped
            // from the name, so a volume named C:\ is reported as drive C:.
            return fixedVolumes
                .Select(v => new InstallLocation
                {
                    Drive = v.Name.TrimEnd('\\'),
                    VolumeId = new VolumeId
                    {
                        VolumeId_ = v.VolumeId
                    },
                    VolumeLabel = v.VolumeLabel
                })
                .ToList();
        }

        /// <summary>
        /// Maps the assessed tier into the performance characteristics enum; NotSupported,
        /// NotRecommended and any other value become TierInvalid.
        /// </summary>
        private static PerformanceCharacteristics.Types.MachineTier ConvertMachineTier(
            Tier tier) =>
            tier switch
            {
                Tier.Tier4 => PerformanceCharacteristics.Types.MachineTier.Tier4,
                Tier.Tier3 => PerformanceCharacteristics.Types.MachineTier.Tier3,
                Tier.Tier2 => PerformanceCharacteristics.Types.MachineTier.Tier2,
                Tier.Tier1 => PerformanceCharacteristics.Types.MachineTier.Tier1,
                _ => PerformanceCharacteristics.Types.MachineTier.TierInvalid,
            };

        /// <summary>
        /// Only AMD and Intel are distinguished; any other manufacturer value is reported as
        /// Unknown.
        /// </summary>
        private static SystemCompatibilityInfo.Types.CpuManufacturer ConvertCpuManufacturer(
            CpuManufacturer cpuManufacturer) =>
            cpuManufacturer switch
            {
                CpuManufacturer.Amd => SystemCompatibilityInfo.Types.CpuManufacturer.Amd,
                CpuManufacturer.Intel => SystemCompatibilityInfo.Types.CpuManufacturer.Intel,
                _ => SystemCompatibilityInfo.Types.CpuManufacturer.Unknown,
            };

        private async Task WaitForAdditionalLocalStateOrTimeoutAsync(CancellationToken cancelToken)
        {
            // The three tasks start at once when this array is built; each is paired with the event
            // code logged if it has not succeeded by the timeout. Tasks that completed at once may be
            // one and the same cached task, so they are not keys.
            var tasksAndTimeoutCodes = new (Task Key, BattlestarEventCode Value)[]
            {
                (UpdateVulkanSupportAsync(cancelToken), BattlestarEventCode.AgLocalStateVulkanSupportTimedOutErrEventCode),
                (UpdateGraphicsPolicyAsync(), BattlestarEventCode.AgLocalStateGraphicsPolicyTimedOut),
                (UpdateHardwareInfoAsync(), BattlestarEventCode.AgLocalStateHardwareInfoTimedOut)
            };

            // A missing ClientFeature section is treated the same as a zero value.
            long flagProvidedTimeoutMs = _phenotypeFlagsController.Flags.ClientFeature?.LocalStateDefaultValueTimeoutMs ?? 0;

            // Negative values mean no waiting at all, zero selects the one-second fallback, and a
            // positive value is used as is, so 2500 gives a wait of 2.5 seconds.
            TimeSpan timeout = flagProvidedTimeoutMs switch
            {
                < 0 => TimeSpan.Zero,
                0 => LocalStateDefaultValueTimeoutFallback,
                > 0 => TimeSpan.FromMilliseconds(flagProvidedTimeoutMs),
            };

            // The probe tasks are not cancelled on timeout; any that finish later still mutate the
            // local state, the timeout only decides which ones get logged as late.
            Task combinedStatesTask = Task.WhenAll(tasksAndTimeoutCodes.Select(entry => entry.Key));
            if (!await combinedStatesTask.WaitAsync(timeout, cancelToken, _delayer))
            {
                // Only entries whose task has not succeeded are logged, so a probe that faulted is
                // logged alongside one still running; for example, a graphics policy task still
                // pending after one second logs AgLocalStateGraphicsPolicyTimedOut once.
                foreach (var eventCode in tasksAndTimeoutCodes.Where(entry => !entry.Key.IsSucceeded())
                                                              .Select(entry => entry.Value))
                {
                    _log.Warn($"Logging {eventCode} for failing to get data on initialization");
                    _recorderLogger.LogInstantEvent(eventCode);
                }
            }
        }

        /// <summary>
        /// Times the Vulkan query, records the duration as a metric, and then sets SupportsVulkan
        /// only if the value differs.
        /// </summary>
        private async Task UpdateVulkanSupportAsync(CancellationToken cancelToken)
        {
            var stopwatch = Stopwatch.StartNew();

            VulkanSupport vulkanSupport = await _hardwareInfoModule.GetVulkanSupportAsync(cancelToken);

            stopwatch.Stop();

            _recorderLogger.LogInstantEventWithMetric(
                BattlestarEventCode.AgLocalStateInitializationVulkanSupportTimeMs,
                        stopwatch.ElapsedMilliseconds);

            _localStateObservable!.Mutate(state =>
            {
                _log.Info($"Updating vulkan support");

                // Any support level other than NotSupported, including partial levels, counts as
                // supporting Vulkan.
                bool supportsVulkan = vulkanSupport.SupportLevel != SupportLevel.NotSupported;

                // Returning false tells the caller of Mutate that nothing changed, matching the
                // rule every updater in this module keeps.
                if (state.SystemCompatibilityInfo.SupportsVulkan == supportsVulkan)
                {
                    return false;
                }

                state.SystemCompatibilityInfo.SupportsVulkan = supportsVulkan;

                return true;
            });
        }

        /// <summary>
        /// Determines the graphics stack from the runtime override mode, the guest ANGLE flag and
        /// the Vulkan device override LUID, records the time taken, and folds the chosen API type
        /// into the performance characteristics.
        /// </summary>
        private async Task UpdateGraphicsPolicyAsync()
        {
            var stopwatch = Stopwatch.StartNew();
            GraphicsPolicy graphicsPolicy = await _systemSettingsModule.DetermineGraphicsStackAndGpuAsync(
                _runtimeSettingsModule.GraphicsStackOverrideMode,
                _phenotypeFlagsController.Flags.KiwiEmulatorFeature.ForceUseGuestAngle,
                _runtimeSettingsModule.VulkanDeviceOverrideLuid
            );
            stopwatch.Stop();

            _recorderLogger.LogInstantEventWithMetric(
                BattlestarEventCode.AgLocalStateInitializationGraphicsPolicyTimeMs,
                        stopwatch.ElapsedMilliseconds);

            _log.Info($"Updating graphics stack");
            _localStateObservable!.Mutate(state =>
            {
                // Unlisted API types are folded into Opengl by ConvertGraphicsApiType, so the
                // encoded value always holds one of the three known types.
                _performanceCharacteristics.BackendApiType = ConvertGraphicsApiType(
                    graphicsPolicy.SelectionInfo.GraphicsApiType
                );

                state.SystemPerformanceInfo.EncodedPerformanceCharacteristics =
                    _performanceCharacteristics.GetAsBase64String();

                // Always reports a change, even when the re-encoded string is the same as before.
                return true;
            });
        }

        private async Task UpdateHardwareInfoAsync()
        {
            var stopwatch = Stopwatch.StartNew();

            // Request GPU, Memory, and OperatingSystem concurrently as they each include a WMI request and
            // may be slow to complete CIM invocations.
            Task<IReadOnlyCollection<MemoryEntry>> memInfoTask = _hardwareInfoModule.GetMemoryEntriesAsync();
            Task<IReadOnlyCollection<GpuAdapter>> gpuAdaptersTask = _hardwareInfoModule.GetGpuAdaptersAsync();
            Task<OperatingSystem> operatingSystemTask = _hardwareInfoModule.GetOperatingSystemAsync();
            // The three queries are already running; awaiting them in sequence still lets them
            // overlap, and ConfigureAwait(false) lets the continuation resume on any thread.
            IReadOnlyCollection<MemoryEntry> memoryEntries = await memInfoTask.ConfigureAwait(false);
            IReadOnlyCollection<GpuAdapter> gpuAdapters = await gpuAdaptersTask.ConfigureAwait(false);
            OperatingSystem operatingSystem = await operatingSystemTask.ConfigureAwait(false);

            stopwatch.Stop();
            _recorderLogger.LogInstantEventWithMetric(
                BattlestarEventCode.AgLocalStateInitializationGatheringHardwareInfoTimeMs,
                stopwatch.ElapsedMilliseconds);

            _localStateObservable!.Mutate(state =>
            {
                _log.Info("Updating hardware info");

                // Only the first reported GPU adapter is used for VRAM and driver version.
                GpuAdapter deviceGpu = gpuAdapters.FirstOrDefault();

                // CPU info is fetched synchronously inside the mutation; a missing entry is
                // replaced by an empty one so the figures below come out as zero instead of
                // failing.
                CpuEntry cpuEntry = _hardwareInfoModule.GetCpuInfo();
                if (cpuEntry is null)
                {
                    _log.Error("No CPU was detected. Using a zeroed CpuEntry instead.");
                    cpuEntry = new CpuEntry();
                }

                // With no memory entries, an empty entry gives a memory size of zero.
                MemoryEntry memoryEntry = memoryEntries.FirstOrDefault();
                if (memoryEntry is null)
                {
                    _log.Error("No memory was detected. Using a zeroed MemoryEntry instead.");
                    memoryEntry = new MemoryEntry();
                }

                // The hardware figures are narrowed to the int and long fields of the performance
                // characteristics and the OS build is stored as text.
                _performanceCharacteristics.NumPhysicalCores = (int)cpuEntry.NumCores;
                _performanceCharacteristics.NumLogicalCores = (int)cpuEntry.NumLogicalProcessors;
                _performanceCharacteristics.InitialClockSpeedMhz = (int)cpuEntry.CurrentClockSpeedMhz;
                _performanceCharacteristics.MaxClockSpeedMhz = (int)cpuEntry.MaxClockSpeedMhz;
                _performanceCharacteristics.GpuAdapterVramBytes = (long)deviceGpu.DedicatedVideoMemory;
                _performanceCharacteristics.GpuDriverVersion = deviceGpu.DriverVersion;
                _performanceCharacteristics.MemorySizeBytes = (long)memoryEntry.CapacityBytes;
                _performanceCharacteristics.OsBuild = operatingSystem.Build.ToString();

                // The whole characteristics object is re-encoded, so the tier and graphics API set
                // by other steps are carried along in the same string.
                state.SystemPerformanceInfo.EncodedPerformanceCharacteristics =
                    _performanceCharacteristics.GetAsBase64String();

                return true;
            });
        }

        /// <summary>
        /// Maps the selected graphics API; every unlisted value, including unspecified ones,
        /// becomes Opengl.
        /// </summary>
        private static PerformanceCharacteristics.Types.GraphicsApiType ConvertGraphicsApiType(
            GraphicsApiType type) =>
            type switch
            {
                GraphicsApiType.Opengl => PerformanceCharacteristics.Types.GraphicsApiType.Opengl,
                GraphicsApiType.Dx11Dxvk => PerformanceCharacteristics.Types.GraphicsApiType.Dx11Dxvk,
                GraphicsApiType.Vulkan => PerformanceCharacteristics.Types.GraphicsApiType.Vulkan,
                _ => PerformanceCharacteristics.Types.GraphicsApiType.Opengl
            };

        //----------------------------------------------------------------------------------------------------
        // Upstream states
        //----------------------------------------------------------------------------------------------------

        private IAsyncObservable<UpstreamStates> CreateUpstreamObservable() =>
            StandardOperators.Combine(
                _accountsModule.AccountsState,
                _emulatorModule.ObservableEmulatorState,
                _systemCompatibilityModule.ObservableSystemCompatibilityState,
                _selfUpdateModule.ObservableSelfUpdateState,
                _gpuDriverNudgesModule.ObservableState,
                _instancesModule.ObservableState,
                _runtimeSettingsModule.ObservableRuntimeSettingsModuleState,
                _androidUsersModule.ObservableAndroidUsersState,
                _serverTriggerTokenObservable!,
                _gdsPcIdModule.ObservablePcIdState,
                _activeInstanceId,
                _emulatorInstallerModule.State,
                (AccountsState s1, EmulatorState s2, SystemCompatibilityResult s3,
                 SelfUpdateState s4, GpuDriverNudgesState s5, InstancesModuleState s6,
                 RuntimeSettingsModuleState s7, AndroidUsersState s8, string? s9,
                 PcIdState s10, InstanceId s11, EmulatorInstallerState s12) => new UpstreamStates
                 {
                     AccountsState = s1,
                     EmulatorState = s2,
                     SystemCompatibilityResult = s3,
                     SelfUpdateState = s4,
                     GpuDriverNudgesState = s5,
                     InstancesModuleState = s6,
                     RuntimeSettingsModuleState = s7,
                     AndroidUsersState = s8,
                     ServerTriggerToken = s9,
                     PcIdState = s10,
                     ActiveInstanceId = s11,
                     EmulatorInstallerState = s12
                 });

        /// <summary>
        /// Consumes the combination of twelve upstream observables built by
        /// CreateUpstreamObservable and applies each newest combined value to the local state in
        /// one mutation.
        /// </summary>
        private async Task ObserveUpstreamStatesAsync(CancellationToken cancelToken)
        {
            await using var enumerator = _upstreamStatesObservable!.LatestChangesAsync(cancelToken)
                .GetAsyncEnumerator();
            while (await enumerator.MoveNextAsync())
            {
                // Only the second element, the newest combined snapshot, is used; the first
                // element of the pair is discarded.
                var (_, upstreamStates) = enumerator.Current;
                // A failure in any updater is logged and the loop moves on to the next upstream
                // value, so one bad snapshot does not end the sync loop.
                try
                {
                    _localStateObservable!.Mutate(state =>
                    {
                        // The non-short-circuit | makes every updater run on every snapshot; with
                        // || the first updater reporting a change would skip all the ones after it
                        // and leave their fields stale.
                        return UpdateDeviceInfoFromActiveInstance(
                                state,
                                upstreamStates.ActiveInstanceId,
                                upstreamStates.InstancesModuleState,
                                upstreamStates.AndroidUsersState) |
                            UpdateLocalStateFromSystemCompatibilityState(
                                state, upstreamStates.SystemCompatibilityResult) |
                            UpdateLocalStateFromSelfUpdateState(
                                state, upstreamStates.SelfUpdateState) |
                            UpdateLocalStateFromEmulatorInstallerState(
                                state, upstreamStates.EmulatorInstallerState) |
                            UpdateLocalStateWithDriverNudge(
                                state, upstreamStates.GpuDriverNudgesState) |
                            UpdateLocalStateFromRuntimeSettingsModuleState(
                                state, upstreamStates.RuntimeSettingsModuleState) |
                            UpdateInstanceInfo(
                                state, upstreamStates.InstancesModuleState) |
                            UpdateAccountsInfo(
                                state, upstreamStates.AccountsState) |
                            UpdateInitializingState(
                                state,
                                upstreamStates.EmulatorState,
                                upstreamStates.AndroidUsersState,
                                upstreamStates.ActiveInstanceId,
                                upstreamStates.InstancesModuleState) |
                            UpdateLocalExperimentInfoWithServerTriggerToken(
                                state, upstreamStates.ServerTriggerToken) |
                            UpdatePcIdState(
                                state, upstreamStates.PcIdState);
                    });
                }
                catch (Exception e)
                {
                    _log.Error($"Error during local state update: {e:full}");
                }
            }
        }

        /// <summary>
        /// Holds one snapshot of all twelve upstream values, one field per observable in the
        /// combination, so the updaters can read them by name.
        /// </summary>
        private struct UpstreamStates
        {
            public AccountsState? AccountsState;
            public EmulatorState? EmulatorState;
            public SystemCompatibilityResult? SystemCompatibilityResult;
            public SelfUpdateState? SelfUpdateState;
            public InstancesModuleState? InstancesModuleState;
            public GpuDriverNudgesState? GpuDriverNudgesState;
            public RuntimeSettingsModuleState? RuntimeSettingsModuleState;
            public AndroidUsersState? AndroidUsersState;
            public string? ServerTriggerToken;
            public PcIdState? PcIdState;
            public InstanceId? ActiveInstanceId;
            public EmulatorInstallerState? EmulatorInstallerState;
        }

        /// <summary>
        /// Copies the active Android user's device id and consistency token into the state, or
        /// resets the device info to the default when there is no active user; returns whether
        /// anything changed.
        /// </summary>
        private static bool UpdateDeviceInfoFromActiveInstance(LocalState state,
                                                               InstanceId activeInstanceId,
                                                               InstancesModuleState instancesModuleState,
                                                               AndroidUsersState androidUsersState)
        {
            AndroidUsersState.Types.AndroidUser? activeAndroidUser = GetActiveAndroidUser(
                activeInstanceId, instancesModuleState, androidUsersState);

            if (activeAndroidUser is null)
            {
                _log.Info($"Clearing {nameof(AndroidDeviceInfo)} due to no active instance.");

                // No active instance; clear out existing values.
                if (!_defaultAndroidDeviceInfo.Equals(state.AndroidDeviceInfo))
                {
                    state.AndroidDeviceInfo = _defaultAndroidDeviceInfo.Clone();
                    return true;
                }

                return false;
            }

            var hasChanges = false;

            // The device id is compared as a string, since that is how it is stored in the state.
            if (state.AndroidDeviceInfo.DeviceId != activeAndroidUser.DeviceId.ToString())
            {
                state.AndroidDeviceInfo.DeviceId = activeAndroidUser.DeviceId.ToString();
                _log.Info("Device ID changed");
                hasChanges = true;
            }

            if (state.AndroidDeviceInfo.BattlestarConsistencyToken != activeAndroidUser.BattlestarConsistencyToken)
            {
                state.AndroidDeviceInfo.BattlestarConsistencyToken = activeAndroidUser.BattlestarConsistencyToken;
                _log.Info("Consistency token changed");
                hasChanges = true;
            }

            return hasChanges;
        }

        /// <summary>
        /// Resolves the active user in three steps: the sentinel id gives null, an id missing from
        /// the instances map logs a warning and gives null, and an instance whose Android user
        /// token is not in the users map gives null without logging.
        /// </summary>
        private static AndroidUsersState.Types.AndroidUser? GetActiveAndroidUser(InstanceId activeInstanceId,
                                                                                InstancesModuleState instancesModuleState,
                                                                                AndroidUsersState androidUsersState)
        {
            if (activeInstanceId == _noInstanceId)
            {
                return null;
            }

            if (!instancesModuleState.Instances.TryGetValue(activeInstanceId, out InstanceState? instanceState))
            {
                _log.Warn($"Active instance {activeInstanceId} not found in instance state");
                return null;
            }

            if (!androidUsersState.AndroidUsers.TryGetValue(instanceState.Associations.AndroidUserToken,
                                                            out AndroidUsersState.Types.AndroidUser? androidUser))
            {
                return null;
            }

            return androidUser;
        }

        /// <summary>
        /// Sets the emulator initializing flag and boot progress; the emulator counts as
        /// initializing while starting, or while running when the active user is not both signed in
        /// and started.
        /// </summary>
        private static bool UpdateInitializingState(
            LocalState mutableLocalState,
            EmulatorState emulatorState,
            AndroidUsersState androidUsersState,
            InstanceId activeInstanceId,
            InstancesModuleState instancesModuleState)
        {
            AndroidUsersState.Types.AndroidUser? androidUser = GetActiveAndroidUser(
                activeInstanceId, instancesModuleState, androidUsersState);

            // A null user, for example when no instance is active, does not match the pattern, so
            // a running emulator with no active instance counts as still initializing.
            bool isActiveInstanceRunning = androidUser is
                { IsSignedIn: true, RunningState: AndroidUsersState.Types.AndroidUserRunningState.Started };

            bool isInitializing = emulatorState.IsStarting() ||
                                  emulatorState.IsRunning() && !isActiveInstanceRunning;
            int bootProgress = emulatorState.BootProgress;

            var emulatorInfo = mutableLocalState.SystemCompatibilityInfo.EmulatorInfo;
            // Either value differing triggers an update, so a boot progress change from 40 to 55
            // alone reports a change even when the flag stays the same.
            if (emulatorInfo.Initializing != isInitializing || emulatorInfo.InitializationProgress != bootProgress)
            {
                emulatorInfo.Initializing = isInitializing;
                emulatorInfo.InitializationProgress = bootProgress;
                _log.Info($"Emulator initializing changed ({isInitializing} - {bootProgress}%)");
                return true;
            }

            return false;
        }

        //----------------------------------------------------------------------------------------------------
        // Updates from System Compatibility module
        //----------------------------------------------------------------------------------------------------

        private static bool UpdateLocalStateFromSystemCompatibilityState(
            LocalState state, SystemCompatibilityResult systemCompatibilityState)
        {
            _log.Debug("Trying to update local state from system compatibility state");
            // The non-short-circuit | ensures all four system compatibility updaters run even
            // after one reports a change.
            return UpdateVirtualizationInfoFromSystemCompatibilityState(state, systemCompatibilityState)
                 | UpdateHypervisorInfoFromSystemCompatibilityState(state, systemCompatibilityState)
                 | UpdateMachineTierFromSystemCompatibilityState(state, systemCompatibilityState)
                 | UpdateEmulatorRequirementsFromSystemCompatibilityState(state, systemCompatibilityState);
        }

        private static bool UpdateVirtualizationInfoFromSystemCompatibilityState(
            LocalState state,
            SystemCompatibilityResult systemCompatibilityState)
        {
            var hasChanges = false;

            // Without an assessment, or without a virtualization state in it, the current value is
            // kept rather than reset to unassessed.
            if (systemCompatibilityState.Assessment?.VirtualizationAssessment?.VirtualizationState is not { } vt)
            {
                _log.Info("No assessment, leaving VirtualizationInfo as is.");
                return false;
            }

            // Secure maps to Enabled, Warning to EnabledNotSupported and Disabled to Disabled.
            VirtualizationInfo.Types.VirtualizationState virtualizationState =
                vt switch
                {
                    VirtualizationRiskLevel.Secure =>
                        VirtualizationInfo.Types.VirtualizationState.Enabled,
                    VirtualizationRiskLevel.Warning =>
                        VirtualizationInfo.Types.VirtualizationState.EnabledNotSupported,
                    VirtualizationRiskLevel.Disabled =>
                        VirtualizationInfo.Types.VirtualizationState.Disabled,
                    _ => VirtualizationInfo.Types.VirtualizationState.Unassessed // Unknown or unspecified.
                };

            if (state.SystemCompatibilityInfo.VirtualizationInfo.State != virtualizationState)
            {
                state.SystemCompatibilityInfo.VirtualizationInfo.State = virtualizationState;
                _log.Info("VirtualizationState changed");
                hasChanges = true;
            }

            return hasChanges;
        }

        /// <summary>
        /// Writes the derived hypervisor state and then the emulator's SystemConfigured flag, which
        /// is true for the four states in which the emulator is supported now or after a restart or
        /// option change.
        /// </summary>
        private static bool UpdateHypervisorInfoFromSystemCompatibilityState(
            LocalState state,
            SystemCompatibilityResult systemCompatibilityState)
        {
            var hasChanges = false;

            HypervisorInfo.Types.HypervisorState clientHvState = GetHypervisorState(systemCompatibilityState);
            _log.Debug($"HypervisorState: {clientHvState}");

            if (state.SystemCompatibilityInfo.HypervisorInfo.State != clientHvState)
            {
                state.SystemCompatibilityInfo.HypervisorInfo.State = clientHvState;
                _log.Info("HypervisorState changed");
                hasChanges = true;
            }

            bool systemConfigured = clientHvState is HypervisorInfo.Types.HypervisorState.NoHypervisorSupportRequired
                                        or HypervisorInfo.Types.HypervisorState.EmulatorSupportedNow
                                        or HypervisorInfo.Types.HypervisorState.EmulatorSupportedAfterRestart
                                        or HypervisorInfo.Types.HypervisorState.EmulatorSupportedAfterVirtualizationOption;
            if (state.SystemCompatibilityInfo.EmulatorInfo.SystemConfigured != systemConfigured)
            {
                state.SystemCompatibilityInfo.EmulatorInfo.SystemConfigured = systemConfigured;
                _log.Info("EmulatorSystemConfigured changed");
                hasChanges = true;
            }

            return hasChanges;
        }

        /// <summary>
        /// With a successful result, any hypervisor other than HAXM gives
        /// NoHypervisorSupportRequired; with HAXM the restart reason, then a requested restart,
        /// decide between the three emulator-supported states.
        /// </summary>
        private static HypervisorInfo.Types.HypervisorState GetHypervisorState(
            SystemCompatibilityResult systemCompatibilityState)
        {
            // The comparison with true turns a missing assessment or missing reason list into
            // false.
            var requiresRestart = systemCompatibilityState.Assessment?.MinReqFailReasons?.Contains(
                MinimumRequirementFailReason.HypervisorUnverifiedPastRestart) == true;
            // A missing assessment makes both the Hyper-V and HAXM checks false, so a successful
            // result with no assessment yields NoHypervisorSupportRequired.
            var isHvpFailure = systemCompatibilityState.Assessment?.CurrentOrDesiredHypervisor == HypervisorType.Hyperv
                && requiresRestart;
            var isHaxmFailure = systemCompatibilityState.Assessment?.CurrentOrDesiredHypervisor == HypervisorType.Haxm;

            if (systemCompatibilityState.IsSuccessful())
            {
                if (!isHaxmFailure)
                {
                    // Successful use of an external hypervisor
                    return HypervisorInfo.Types.HypervisorState.NoHypervisorSupportRequired;
                }

                if (requiresRestart)
                {
                    return HypervisorInfo.Types.HypervisorState.EmulatorSupportedAfterRestart;
                }

                if (systemCompatibilityState.RequestsRestart())
                {
                    return HypervisorInfo.Types.HypervisorState.EmulatorSupportedAfterVirtualizationOption;
                }

                return HypervisorInfo.Types.HypervisorState.EmulatorSupportedNow;
            }

            // Among failures, a required restart is checked first: a failed Hyper-V result that
            // needs a restart and also reports RequiresRestart gives AnyHypervisorRequiresRestart
            // rather than HypervisorPlatformRequiredButFailed.
            if (systemCompatibilityState.RequiresRestart())
            {
                return HypervisorInfo.Types.HypervisorState.AnyHypervisorRequiresRestart;
            }

            if (isHvpFailure)
            {
                return HypervisorInfo.Types.HypervisorState.HypervisorPlatformRequiredButFailed;
            }

            // A failure that is neither a restart nor a Hyper-V restart case gives
            // NoExternalHypervisorInstalled unless HAXM is the current or desired hypervisor, in
            // which case it is EmulatorFailure.
            if (!isHaxmFailure)
            {
                return HypervisorInfo.Types.HypervisorState.NoExternalHypervisorInstalled;
            }

            return HypervisorInfo.Types.HypervisorState.EmulatorFailure;
        }

        private static bool UpdateMachineTierFromSystemCompatibilityState(
            LocalState state,
            SystemCompatibilityResult systemCompatibilityState)
        {
            // A missing assessment or tier yields Unknown silently; a present tier that is not
            // listed, such as Tier1, goes through Unknown and logs a warning.
            SystemCompatibilityInfo.Types.MachineTier GetMachineTier() =>
                systemCompatibilityState.Assessment?.MachineTier?.MachineTier switch
                {
                    Tier.NotSupported => SystemCompatibilityInfo.Types.MachineTier.NotSupported,
                    Tier.NotRecommended => SystemCompatibilityInfo.Types.MachineTier.NotRecommended,
                    Tier.Tier2 => SystemCompatibilityInfo.Types.MachineTier.Tier2,
                    Tier.Tier3 => SystemCompatibilityInfo.Types.MachineTier.Tier3,
                    Tier.Tier4 => SystemCompatibilityInfo.Types.MachineTier.Tier4,
                    { } machineTier => Unknown(machineTier),
                    _ => SystemCompatibilityInfo.Types.MachineTier.Unknown,
                };

            SystemCompatibilityInfo.Types.MachineTier mt = GetMachineTier();
            if (state.SystemCompatibilityInfo.MachineTier == mt)
            {
                return false;
            }

            state.SystemCompatibilityInfo.MachineTier = mt;
            _log.Info("MachineTier changed");
            return true;

            // Static local function so the warning and fallback stay next to the mapping that uses
            // them.
            static SystemCompatibilityInfo.Types.MachineTier Unknown(Tier machineTier)
            {
                _log.Warn($"Unknown MachineTier: {machineTier}.");
                return SystemCompatibilityInfo.Types.MachineTier.Unknown;
            }
        }

        private static bool UpdateEmulatorRequirementsFromSystemCompatibilityState(
            LocalState state,
            SystemCompatibilityResult systemCompatibilityState)
        {
            // With no fail-reason list the CPU and RAM flags are left as they are; an empty list
            // sets both to true.
            if (systemCompatibilityState.Assessment?.MinReqFailReasons is not { } failReasons)
            {
                return false;
            }

            var hasChanges = false;

            // Either the ideal or the minimum core shortfall counts as not having enough cores.
            var hasEnoughCpuCores = !failReasons.Contains(MinimumRequirementFailReason.IdealCpuCoresNotMet) &&
                                    !failReasons.Contains(MinimumRequirementFailReason.MinCpuCoresNotMet);
            if (state.SystemCompatibilityInfo.HasEnoughCpuCores != hasEnoughCpuCores)
            {
                state.SystemCompatibilityInfo.HasEnoughCpuCores = hasEnoughCpuCores;
                _log.Info("HasEnoughCpuCores changed");
                hasChanges = true;
            }

            var hasEnoughRam = !failReasons.Contains(MinimumRequirementFailReason.MinRamNotMet);
            if (state.SystemCompatibilityInfo.HasEnoughRam != hasEnoughRam)
            {
                state.SystemCompatibilityInfo.HasEnoughRam = hasEnoughRam;
                _log.Info("HasEnoughRam changed");
                hasChanges = true;
            }

            return hasChanges;
        }

        //----------------------------------------------------------------------------------------------------
        // Updates from Self-Update module
        //----------------------------------------------------------------------------------------------------

        private static bool UpdateLocalStateFromSelfUpdateState(LocalState state,
                                                                SelfUpdateState selfUpdateState)
        {
            _log.Debug("Trying to update local state from self-update state");

            var hasChanges = false;

            // The next version is exposed only while an update is pending; in every other status
            // it is cleared to an empty string.
            string nextVersion = selfUpdateState.OmahaUpdateStatus == OmahaUpdateStatus.Pending
                ? selfUpdateState.NextVersion
                : "";

            if (state.InstallationInfo.NextVersion != nextVersion)
            {
                state.InstallationInfo.NextVersion = nextVersion;
                hasChanges = true;
            }

            // The staged version is copied as reported, independent of the update status.
            if (state.InstallationInfo.StagedVersion != selfUpdateState.StagedVersion)
            {
                state.InstallationInfo.StagedVersion = selfUpdateState.StagedVersion;
                hasChanges = true;
            }

            return hasChanges;
        }

        //----------------------------------------------------------------------------------------------------
        // Updates from Emulator Installer Module
        //----------------------------------------------------------------------------------------------------
        private static bool UpdateLocalStateFromEmulatorInstallerState(LocalState localState,
            EmulatorInstallerState eiState)
        {
            var hasChanges = false;

            // The installer state is converted into a fresh client message each time and compared
            // by value below.
            EmulatorInstallationInfo clientEiState = ConvertEmulatorInstallerState(eiState);

            // Replaces the stored info when it is missing or different: a null stored value makes
            // the expression true, an equal one makes it false, and an unequal one makes it true.
            if (!localState.InstallationInfo.EmulatorInstallationInfo?.Equals(clientEiState) != false)
            {
                localState.InstallationInfo.EmulatorInstallationInfo = clientEiState;
                hasChanges = true;
            }

            // The native process upgrade feature is removed only when the installer reports
            // installed with no restart required; in every other stage it is added if absent, and
            // Remove's result reports whether it was actually present.
            if (eiState.Installed?.RestartRequired is false)
            {
                hasChanges |= localState.LocalExperimentInfo.Features.Features.Remove(
                    BattlestarFeatures.Types.Feature.NativeProcessUpgradeFeature);
            }
            else if (!localState.LocalExperimentInfo.Features.Features.Contains(
                         BattlestarFeatures.Types.Feature.NativeProcessUpgradeFeature))
            {
                localState.LocalExperimentInfo.Features.Features.Add(
                    BattlestarFeatures.Types.Feature.NativeProcessUpgradeFeature);
                hasChanges = true;
            }

            return hasChanges;
        }

        /// <summary>
        /// Querying, blocking and unknown stages become Pending; a failure carries its additional
        /// code as text with an unspecified reason; a hardware compatibility failure becomes
        /// Blocked for machine tier; any other stage becomes Blocked with the default reason.
        /// </summary>
        private static EmulatorInstallationInfo ConvertEmulatorInstallerState(EmulatorInstallerState eiState)
        {
            var clientEiState = new EmulatorInstallationInfo();

            switch (eiState.StageCase)
            {
                case EmulatorInstallerState.StageOneofCase.StateUnknown:
                case EmulatorInstallerState.StageOneofCase.Querying:
                case EmulatorInstallerState.StageOneofCase.Blocking:
                    clientEiState.Pending = new EmulatorInstallationInfo.Types.Pending();
                    break;
                case EmulatorInstallerState.StageOneofCase.Downloading:
                    clientEiState.Downloading = new EmulatorInstallationInfo.Types.Downloading
                    {
                        DownloadedBytes = eiState.Downloading.BytesDownloaded,
                        TotalBytes = eiState.Downloading.TotalBytesToDownload
                    };
                    break;
                case EmulatorInstallerState.StageOneofCase.Installing:
                    clientEiState.Installing = new EmulatorInstallationInfo.Types.Installing
                    {
                        ProgressPercentage = eiState.Installing.InstallProgress
                    };
                    break;
                case EmulatorInstallerState.StageOneofCase.Installed:
                    clientEiState.Installed = new EmulatorInstallationInfo.Types.Installed
                    {
                        RestartRequired = eiState.Installed.RestartRequired
                    };
                    break;
                case EmulatorInstallerState.StageOneofCase.Failed:
                    clientEiState.Failed = new EmulatorInstallationInfo.Types.Failed
                    {
                        Reason = EmulatorInstallationInfo.Types.Failed.Types.Reason.Unspecified,
                        ErrorCode = $"{eiState.Failed.AdditionalCode}"
                    };
                    break;
                case EmulatorInstallerState.StageOneofCase.HardwareCompatibilityFail:
                    clientEiState.Blocked = new EmulatorInstallationInfo.Types.Blocked
                    {
                        Reason = EmulatorInstallationInfo.Types.Blocked.Types.Reason.MachineTier
                    };
                    break;
                default:
                    clientEiState.Blocked = new EmulatorInstallationInfo.Types.Blocked();
                    break;
            }

            return clientEiState;
        }

        //----------------------------------------------------------------------------------------------------
        // Updates from GPU Driver Nudges Module
        //----------------------------------------------------------------------------------------------------
        private bool UpdateLocalStateWithDriverNudge(LocalState state, GpuDriverNudgesState srcState)
        {
            // An instance method because it reads the phenotype flags; with the banner flag off,
            // nothing is written.
            _log.Debug("Trying to update local state from gpu driver nudges state");
            if (!_phenotypeFlagsController.Flags.GraphicsDriverNudgesFeature.EnableClientBannerForAncientDrivers)
            {
                _log.Info("Stale drivers client banner disabled");
                return false;
            }

            // Levels below banner or modal return without touching the state, so a nudge already
            // stored stays in place.
            if (srcState.NudgeLevel != GpuDriverNudgesState.Types.NudgeLevel.NagBanner &&
                srcState.NudgeLevel != GpuDriverNudgesState.Types.NudgeLevel.NagModal)
            {
                return false;
            }

            // Changes are detected only by UniqueId; a new name, vendor or level under the same id
            // is not written.
            if (srcState.UniqueId != state.SystemCompatibilityInfo.GpuDriverUpdateNudge?.UniqueId)
            {
                state.SystemCompatibilityInfo.GpuDriverUpdateNudge =
                    new SystemCompatibilityInfo.Types.GpuDriverUpdateNudge
                        {
                            GpuName = srcState.GpuName,
                            GpuVendor = srcState.GpuVendor,
                            GpuDriverVersion = srcState.GpuDriverVersion,
                            UniqueId = srcState.UniqueId,
                            GpuDriverNudgeType = srcState.NudgeLevel switch
                            {
                                GpuDriverNudgesState.Types.NudgeLevel.NagBanner => SystemCompatibilityInfo.Types
                                    .GpuDriverUpdateNudge
                                    .Types.GpuDriverNudgeType.Banner,
                                GpuDriverNudgesState.Types.NudgeLevel.NagModal => SystemCompatibilityInfo.Types
                                    .GpuDriverUpdateNudge
                                    .Types.GpuDriverNudgeType.Modal,
                                _ => SystemCompatibilityInfo.Types.GpuDriverUpdateNudge.Types.GpuDriverNudgeType.None
                            }
                        };
                return true;
            }

            return false;
        }

        /// <summary>
        /// Copies the continuation deep link so a restart can carry it; reports a change only when
        /// the text differs.
        /// </summary>
        private static bool UpdateLocalStateFromRuntimeSettingsModuleState(
            LocalState state, RuntimeSettingsModuleState runtimeSettingsModuleState)
        {
            _log.Debug("Trying to update local state from runtime settings state");
            var hasChanges = false;
            if (state.RestartInfo.ContinuationDeepLink != runtimeSettingsModuleState.ContinuationDeepLink)
            {
                state.RestartInfo.ContinuationDeepLink = runtimeSettingsModuleState.ContinuationDeepLink;
                hasChanges = true;
            }

            return hasChanges;
        }

        /// <summary>
        /// Rebuilds the whole instance list from the instances map on every snapshot and replaces
        /// the stored one only when the two differ by value.
        /// </summary>
        private static bool UpdateInstanceInfo(LocalState state, InstancesModuleState instancesModuleState)
        {
            _log.Debug("Trying to update instance info");
            var instanceInfo = new InstanceInfo();

            foreach ((InstanceId instanceId, InstanceState instanceState) in instancesModuleState.Instances)
            {
                var instanceProto = new Instance
                {
                    Email = instanceState.Associations.Email,
#pragma warning disable CS0618
                    InstanceId = instanceId.AsExplicitString(),
#pragma warning restore CS0618
                    IsForeground = instanceId == instancesModuleState.ForegroundInstanceId
                };

                // The profile is set only when player info is present; otherwise the instance has
                // no profile.
                if (instanceState.Associations.PgsPlayerInfo is { } playerInfo)
                {
                    instanceProto.Profile = new PlayerInfo
                    {
                        AvatarImageUrl = playerInfo.AvatarImageUrl,
                        GamerTag = playerInfo.GamerTag
                    };
                }

                instanceInfo.Instances.Add(instanceProto);
            }

            if (instanceInfo.Equals(state.InstanceInfo))
            {
                return false;
            }

            state.InstanceInfo = instanceInfo;

            return true;
        }

        /// <summary>
        /// Stores only the count of onboarded accounts, so three accounts with two onboarded give
        /// 2, and account changes that leave the count unchanged report nothing.
        /// </summary>
        private static bool UpdateAccountsInfo(LocalState state, AccountsState accountsState)
        {
            _log.Debug("Trying to update accounts info");

            var accountsInfo = new AccountsInfo
            {
                NumOnboardedAccounts = accountsState.Accounts.Values.Count(account => account.IsOnboarded)
            };

            if (accountsInfo.Equals(state.AccountsInfo))
            {
                return false;
            }

            state.AccountsInfo = accountsInfo;

            return true;
        }

        private static bool UpdateLocalExperimentInfoWithServerTriggerToken(
            LocalState state, string? serverTriggerToken)
        {
            _log.Debug($"Trying to update server trigger token.");

            // The stored proto string is never null, so Equals is called on it and a null token
            // is treated as an empty string.
            if (state.LocalExperimentInfo.ServerTriggerToken.Equals(serverTriggerToken ?? string.Empty))
            {
                return false;
            }

            // A null token is stored as an empty string, matching the comparison above.
            state.LocalExperimentInfo.ServerTriggerToken = serverTriggerToken ?? string.Empty;
            return true;
        }

        /// <summary>
        /// Builds a fresh device id message, leaving PcId unset when the upstream value is null or
        /// empty, and replaces the stored one only when they differ by value.
        /// </summary>
        private static bool UpdatePcIdState(LocalState state, PcIdState pcIdState)
        {
            _log.Debug($"Trying to update pcId");

            var deviceIdInfo = new DeviceIdInfo();

            if (!string.IsNullOrEmpty(pcIdState.PcId))
            {
                deviceIdInfo.PcId = pcIdState.PcId;
            }

            if (deviceIdInfo.Equals(state.DeviceIdInfo))
            {
                return false;
            }

            state.DeviceIdInfo = deviceIdInfo;

            return true;
        }
    }
}

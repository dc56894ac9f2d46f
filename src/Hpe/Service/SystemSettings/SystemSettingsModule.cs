/*
 * Gathers host hardware facts and locale at construction, exposes them as the hardware provider
 * for this module's active scope, and chooses the graphics stack and GPU adapter for a session.
 * DetermineGraphicsStackAndGpuAsync drives the selection: it loads vendor driver data through
 * NexusSelection, queries Vulkan support and GPU adapters, resolves the Nexus requirements module,
 * and combines the Nexus eligibility result with the user's override mode. The chosen stack is
 * announced through GraphicsApiTypeDetermined before the policy is returned.
 * DetermineDxgiFlipModelSupportAsync is then meant to take the adapter from that policy, which may
 * be null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Scoping.ScopeHost;
using Google.Hpe.Service.Nexus;
using Google.Hpe.Service.RuntimeSettings;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.DIUtils;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.HardwareInfo.API;
using Google.Play.Games.Service.Recorder.API;
using Google.Play.Games.Service.Util;

namespace Google.Hpe.Service.SystemSettings
{
    public class SystemSettingsModule : Module<BssStages.Runnable>, ISystemSettingsModule, IHardwareProvider
    {
        /// <summary>
        /// Shared by every instance because it is static; it logs the missing-memory warning and
        /// each stage of GPU selection.
        /// </summary>
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly IRecorderModule _recorderModule;
        private readonly IHardwareInfoModule _hardwareInfoModule;
        /// <summary>
        /// Held unresolved so construction does not wait for the Nexus requirements module; it is
        /// only awaited inside DetermineGraphicsStackAndGpuAsync.
        /// </summary>
        private readonly IResolvable<INexusRequirementsModule>
            _nexusRequirementsModuleResolvable;
        private readonly ITimer _timer;

        /// <summary>
        /// Built from the environment's vendor root directory; it handles driver DLL retrieval,
        /// Nexus eligibility and the merge with the enabled flag.
        /// </summary>
        private readonly NexusSelection _nexusSelection;

        public SystemSettingsModule(
            IRecorderModule recorderModule,
            IHardwareInfoModule hardwareInfoModule,
            IResolvable<INexusRequirementsModule> nexusRequirementsModuleResolvable,
            ITimer timer,
            IBattlestarEnvironment battlestarEnvironment,
            ICultureProvider cultureProvider
        )
            : base(null)
        {
            // Every dependency is checked for null up front, so a missing dependency fails at
            // construction rather than partway through GPU selection.
            _recorderModule = Require.NotNull(recorderModule);
            _hardwareInfoModule = Require.NotNull(hardwareInfoModule);
            _nexusRequirementsModuleResolvable = Require.NotNull(nexusRequirementsModuleResolvable);
            _timer = Require.NotNull(timer);
            _nexusSelection = new NexusSelection(Require.NotNull(battlestarEnvironment).VendorRootDir);

            // A new GUID is made per instance, so each module instance has its own session
            // identity.
            SessionGuid = Guid.NewGuid();
            Require.NotNull(cultureProvider);
            Language = cultureProvider.GetLanguage();
            Region = cultureProvider.GetRegion();

            // CPU data is read once here and never refreshed; if GetCpuInfo returns null the value
            // becomes Uninitialized, which makes IsHoudiniEnabled false.
            CpuManufacturer = _hardwareInfoModule.GetCpuInfo()?.CpuManufacturer ??
                              HardwareInfo.CpuManufacturer.Uninitialized;

            // Supplies this instance as IHardwareProvider only while the module's scope is active.
            HardwareProvider = WhenActive().JustProvide<IHardwareProvider>(this);
        }

        public Scoped<IHardwareProvider> HardwareProvider { get; }

        /// <summary>
        /// Reads the runtime's logical processor count on every access; nothing is cached.
        /// </summary>
        public int LogicalCoreCount => Environment.ProcessorCount;

        /// <summary>
        /// Total physical memory in bytes divided by 1024 twice; for example 17,179,869,184 bytes
        /// gives 16384 MB.
        /// </summary>
        public int RamSizeMb => (int)(new Microsoft.VisualBasic.Devices.ComputerInfo()
            .TotalPhysicalMemory / 1024UL / 1024UL);

        public int? AvailableVirtualMemMb
        {
            get
            {
                // Queries WMI on every access, so each read can cost a WMI round trip.
                ulong? freeVirtualMemoryKb = HardwareInfo.Retriever.GetFreeVirtualMemoryFromWmi();
                if (!freeVirtualMemoryKb.HasValue)
                {
                    _log.Warn($"Could not detect FreeVirtualMemory.");
                    return null;
                }
                // The WMI value is in kilobytes, so one division by 1024 gives megabytes; for
                // example 8,388,608 KB gives 8192 MB.
                return (int)(freeVirtualMemoryKb / 1024u);
            }
        }

        /// <summary>
        /// Like RamSizeMb, this is recomputed from a fresh ComputerInfo on each read, so it
        /// reflects free memory at that moment.
        /// </summary>
        public int AvailablePhysicalMemMb => (int)(new Microsoft.VisualBasic.Devices.ComputerInfo()
            .AvailablePhysicalMemory / 1024UL / 1024UL);

        public string Language { get; }

        public string Region { get; }

        public Guid SessionGuid { get; }

        public HardwareInfo.CpuManufacturer CpuManufacturer { get; private set; }

        /// <summary>
        /// True only for the two AMD manufacturer values; every other manufacturer, including
        /// Uninitialized, gives false.
        /// </summary>
        public bool IsHoudiniEnabled
        {
            get
            {
                switch (CpuManufacturer)
                {
                    case HardwareInfo.CpuManufacturer.AuthenticAmd:
                    case HardwareInfo.CpuManufacturer.Amd:
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Raised once per DetermineGraphicsStackAndGpuAsync call, just before the policy is
        /// returned; it carries only the chosen API type and not the adapter.
        /// </summary>
        public event EventHandler<GraphicsApiType>? GraphicsApiTypeDetermined;

        /// <summary>
        /// Returns the eligibility result from NexusSelection, except that an eligible GPU with
        /// incompatible features is turned into a Disabled failure. A failure result from
        /// NexusSelection is passed through as is.
        /// </summary>
        private async Task<NexusSelection.Result> DetermineNexusGpuAsync(
            INexusRequirementsModule nexusRequirementsModule,
            IReadOnlyCollection<HardwareInfo.GpuAdapter> graphicsAdapters,
            RuntimeSettingsModuleState.Types.GraphicsStackOverrideMode userOverrideMode,
            long? overrideLuid
        )
        {
            // In NexusOnly mode eligibility is asked to match on vendor alone; every other mode
            // asks for the full check.
            bool matchVendorOnly =
                userOverrideMode ==
                RuntimeSettingsModuleState.Types.GraphicsStackOverrideMode.NexusOnly;

            _log.Info($"Checking for nexus eligible gpu");
            NexusSelection.Result nexusEligibleResult =
                _nexusSelection.TryNexusEligibleGpu(graphicsAdapters,
                    await nexusRequirementsModule.GetGpuSpecsAsync(), overrideLuid,
                    matchVendorOnly);
            switch (nexusEligibleResult)
            {
                case NexusSelection.Result.Gpu:
                    NexusSelection.Result.Gpu nexusEligible =
                        (NexusSelection.Result.Gpu)nexusEligibleResult;
                    _log.Info($"Nexus eligible gpu found {nexusEligible.GpuAdapter.Name}");
                    bool nexusIncompatible =
                        await nexusRequirementsModule.GetNexusIncompatibleFeaturesPresentAsync(
                            nexusEligible.GpuAdapter);
                    _log.Info($"Nexus eligible gpu has incompatible features : {nexusIncompatible}");
                    // A Disabled failure is not mapped by the reason mapping in
                    // DetermineGraphicsStackAndGpuAsync, so in Auto mode it ends up as Graphene
                    // with reason None.
                    if (nexusIncompatible)
                    {
                        return new NexusSelection.Result.Failure(NexusSelection.Reason.Disabled);
                    }
                    break;
            }
            return nexusEligibleResult;
        }

        /// <summary>
        /// The order is fixed. The driver data is loaded first, then Vulkan support and the adapter
        /// list are queried, then the Nexus module is resolved so eligibility can be tested, then
        /// the mode is picked, and last the adapter is found for the chosen API. A caller only
        /// learns the stack through the returned policy or the event.
        /// </summary>
        public async Task<GraphicsPolicy> DetermineGraphicsStackAndGpuAsync(
            RuntimeSettingsModuleState.Types.GraphicsStackOverrideMode userOverrideMode,
            bool forceUseGuestAngleFlagValue,
            long? overrideLuid
        )
        {
            // `TryBlockingNexusDllRetrieval` logs GPU drivers info which queries driver versions. Normally
            // it creates an `InvalidOperationException` error that can be ignored. But it can also occur a
            // `System.AccessViolationException` error that would crash the whole process. So do this in a
            // worker thread to minimize the crash probability.
            await Task.Run(() => _nexusSelection.TryBlockingNexusDllRetrieval(_hardwareInfoModule))
                .ConfigureAwait(false);

            // Vulkan support is needed both by Auto, where it gates Nexus, and by VulkanNative,
            // where it decides between Vulkan and Graphene.
            _log.Debug($"querying Vulkan support.");
            HardwareInfo.Vulkan.VulkanSupport vulkanSupport =
                await _hardwareInfoModule.GetVulkanSupportAsync();
            _log.Debug($"Complete querying Vulkan support.");

            _log.Debug($"Getting GPU adapters information.");
            IReadOnlyCollection<HardwareInfo.GpuAdapter> graphicsAdapters =
                await _hardwareInfoModule.GetGpuAdaptersAsync();
            _log.Debug($"GPU adapters information retrieved.");

            // Starts at reason None; each branch of the override switch below overwrites both the
            // API type and the reason.
            var selectionInfo = new RuntimeSettingsModuleState.Types.GraphicsStackSelectionInfo
            {
                SelectionReason = RuntimeSettingsModuleState.Types.GraphicsStackSelectionReason.None
            };

            // Stays null unless the Nexus or Vulkan branch below finds an adapter; for Graphene it
            // is always null.
            HardwareInfo.GpuAdapter? gpuAdapter = null;

            // The check only logs; resolution still goes ahead and can wait until the module
            // becomes available.
            if (!this.CanResolve<EmulatorCompatible>(_nexusRequirementsModuleResolvable))
            {
                _log.Warn($"NexusRequirementsModule not immediately resolvable; may incur extended wait");
            }
            INexusRequirementsModule nexusRequirementsModule =
                await this.ResolveAsync(_nexusRequirementsModuleResolvable,
                    _nexusRequirementsModuleResolvable);
            // This raw eligibility result, not the merged flag, is what the Nexus branch later
            // falls back to for its adapter.
            NexusSelection.Result nexusResult =
                await DetermineNexusGpuAsync(nexusRequirementsModule, graphicsAdapters,
                    userOverrideMode, overrideLuid);
            // The test code is recorded only when an eligible GPU exists and the requirements
            // module asks for it.
            if (nexusResult is NexusSelection.Result.Gpu)
            {
                _log.Info($"Nexus eligible gpu present {((NexusSelection.Result.Gpu)nexusResult).GpuAdapter.Name}");
                bool shouldLogEligibilityTestCode =
                    await nexusRequirementsModule.ShouldLogNexusEligibilityTestCodeAsync();
                if (shouldLogEligibilityTestCode)
                {
                    await this.WhenActive(_recorderModule.RecorderState)
                        .BlockingCall(state =>
                            state.AddTestCode(554 /* nexus_eligible */));
                }
            }
            EnabledFlag nexusEnabled =
                await nexusRequirementsModule.GetNexusEnabledAsync(userOverrideMode);
            // Combines eligibility with the enabled flag; the combined value is read only by Auto
            // mode, since the other modes decide without it.
            NexusSelection.Result nexusFlag =
                _nexusSelection.TryNexusGpu(nexusResult, nexusEnabled);
            // Turns the four incompatibility reasons into selection reasons for the stored state;
            // any other reason, such as Disabled, becomes None.
            Func<NexusSelection.Reason, RuntimeSettingsModuleState.Types.GraphicsStackSelectionReason>
                reasonSerializer = nexusReason =>
                {
                    switch (nexusReason)
                    {
                        case NexusSelection.Reason.IncompatibleVendor:
                            return RuntimeSettingsModuleState.Types.GraphicsStackSelectionReason
                                .NexusVendorIncompatible;
                        case NexusSelection.Reason.IncompatibleDevice:
                            return RuntimeSettingsModuleState.Types.GraphicsStackSelectionReason
                                .NexusDeviceIncompatible;
                        case NexusSelection.Reason.IncompatibleDriver:
                            return RuntimeSettingsModuleState.Types.GraphicsStackSelectionReason
                                .NexusDriverIncompatible;
                        case NexusSelection.Reason.AdapterNonOptimal:
                            return RuntimeSettingsModuleState.Types.GraphicsStackSelectionReason
                                .NexusNonOptimalAdapter;
                        default:
                            return RuntimeSettingsModuleState.Types.GraphicsStackSelectionReason.None;
                    }
                };

            // Auto can lead to Nexus or Graphene but never to native Vulkan; the Nexus override
            // modes pick Nexus without looking at eligibility or Vulkan support.
            switch (userOverrideMode)
            {
                case RuntimeSettingsModuleState.Types.GraphicsStackOverrideMode.Auto:
                    // Checking the behavior flag now: Reaching the flag value check for auto mode
                    // proves the process tree won't be killed (by the gmscore.exe workaround, and
                    // others), while being constructed within NexusSelection will risk the process
                    // tree being killed.
                    if (forceUseGuestAngleFlagValue &&
                        vulkanSupport.SupportLevel != HardwareInfo.Vulkan.SupportLevel.None)
                    {
                        (selectionInfo.GraphicsApiType, selectionInfo.SelectionReason) = nexusFlag switch
                        {
                            NexusSelection.Result.Gpu =>
                                (GraphicsApiType.Nexus, RuntimeSettingsModuleState.Types.GraphicsStackSelectionReason.None),
                            NexusSelection.Result.Failure (var nexusReason) =>
                                (GraphicsApiType.Graphene, reasonSerializer(nexusReason)),
                            _ => throw new NotSupportedException(
                                $"Unsupported NexusSelection Result: {nexusFlag}"),
                        };
                    }
                    else
                    {
                        // Reached when the guest flag is off or Vulkan is not supported at all.
                        // For example, with the flag on but SupportLevel None, the result is still
                        // Graphene with GuestAngleFlagDisabled.
                        selectionInfo.GraphicsApiType = GraphicsApiType.Graphene;
                        selectionInfo.SelectionReason = RuntimeSettingsModuleState.Types
                            .GraphicsStackSelectionReason.GuestAngleFlagDisabled;
                    }

                    break;
                case RuntimeSettingsModuleState.Types.GraphicsStackOverrideMode.VulkanNative:
                    // Any support level other than None is enough to pick native Vulkan.
                    if (vulkanSupport.SupportLevel != HardwareInfo.Vulkan.SupportLevel.None)
                    {
                        selectionInfo.GraphicsApiType = GraphicsApiType.Vulkan;
                        selectionInfo.SelectionReason = RuntimeSettingsModuleState.Types
                            .GraphicsStackSelectionReason.NativeVulkanSelected;
                    }
                    else
                    {
                        selectionInfo.GraphicsApiType = GraphicsApiType.Graphene;
                        selectionInfo.SelectionReason = RuntimeSettingsModuleState.Types
                            .GraphicsStackSelectionReason.UnsupportedVulkan;
                    }

                    break;
                case RuntimeSettingsModuleState.Types.GraphicsStackOverrideMode.NexusOnly:
                    // Picks Nexus whatever the eligibility result was; whether a Nexus adapter
                    // exists is only checked in the adapter switch below.
                    selectionInfo.GraphicsApiType = GraphicsApiType.Nexus;
                    selectionInfo.SelectionReason = RuntimeSettingsModuleState.Types
                        .GraphicsStackSelectionReason.NativeNexusSelected;
                    break;
                case RuntimeSettingsModuleState.Types.GraphicsStackOverrideMode.NexusAnyGpu:
                    selectionInfo.GraphicsApiType = GraphicsApiType.Nexus;
                    selectionInfo.SelectionReason = RuntimeSettingsModuleState.Types
                        .GraphicsStackSelectionReason.OverrideNexusAnyGpu;
                    break;
                // Host ANGLE on Direct3D 11 is Graphene.
                case RuntimeSettingsModuleState.Types.GraphicsStackOverrideMode.HostAngleD3D11:
                    selectionInfo.GraphicsApiType = GraphicsApiType.Graphene;
                    selectionInfo.SelectionReason = RuntimeSettingsModuleState.Types.GraphicsStackSelectionReason.None;
                    break;
                default:
                    // Any override value not listed above lands here and falls back to Graphene.
                    selectionInfo.GraphicsApiType = GraphicsApiType.Graphene;
                    selectionInfo.SelectionReason = RuntimeSettingsModuleState.Types
                        .GraphicsStackSelectionReason.UnsupportedOverride;
                    break;
            }

            // The adapter is looked up according to the chosen API, not the override mode, so Auto
            // and the Nexus overrides share the same Nexus adapter search.
            switch (selectionInfo.GraphicsApiType)
            {
                case GraphicsApiType.Nexus:
                    // A user-supplied LUID takes priority over the adapter found by eligibility.
                    if (overrideLuid.HasValue)
                    {
                        gpuAdapter =
                            graphicsAdapters.FirstOrDefault(adapter =>
                                adapter.Luid == overrideLuid);
                        // FirstOrDefault returns the default adapter when no LUID matches, so that
                        // value is read as "not found" and cleared. The search then falls back to
                        // the eligibility result.
                        if (gpuAdapter == default(HardwareInfo.GpuAdapter))
                        {
                            _log.Error(
                                $"Can't find the GPU adapter with overriding LUID {overrideLuid:x16}");
                            gpuAdapter = null;
                        }
                    }

                    if (!gpuAdapter.HasValue)
                    {
                        switch (nexusResult)
                        {
                            // Only an eligible result carries an adapter; a failure leaves the
                            // policy with a Nexus stack and no adapter.
                            case NexusSelection.Result.Gpu (var lAdapter):
                                gpuAdapter = lAdapter;
                                break;
                            default:
                                gpuAdapter = null;
                                break;
                        }

                        if (!gpuAdapter.HasValue)
                        {
                            // Only logged; the method still returns Nexus with a null adapter.
                            _log.Error(
                                $"Forced Nexus stack, but chosen device has no Nexus support.");
                        }
                    }

                    break;
                case GraphicsApiType.Vulkan:
                    try
                    {
                        // Computing GPU topology is known to throw CLR exception. Keep this code in
                        // a try-catch block until we fix the bug root cause.
                        var timer = _timer.StartTimer();
                        // The event pair around the query records how long the best rendering GPU
                        // lookup took, using the timer started just before.
                        _recorderModule.GlobalRecorderLogger.LogInstantEvent(BattlestarEventCode
                            .NexusPrefetchGetRenderingGpu);
                        HardwareInfo.Vulkan.VulkanGpuIdentifier requestedGpu =
                            await _hardwareInfoModule.GetBestRenderingGpuAsync();
                        _recorderModule.GlobalRecorderLogger.LogInstantEventWithMetric(
                            BattlestarEventCode.NexusPrefetchGetRenderingGpuResult,
                            timer.ElapsedMilliseconds());

                        // match requestedGpu on GPUAdapters
                        var matchedGpus = graphicsAdapters.Where(adapter =>
                            {
                                HardwareInfo.VulkanDeviceProperties.VulkanUniqueIdentifier
                                    adapterUid = adapter.DeviceProperties
                                        ?.UniqueIdentifier;
                                // An adapter matches only when both its driver UUID and device
                                // UUID equal the requested GPU's values byte for byte; adapters
                                // with no device properties never match.
                                return adapterUid is not null &&
                                    requestedGpu.DriverVals.SequenceEqual(adapterUid.DriverUuid
                                        .Uuid) && requestedGpu.DeviceVals
                                        .SequenceEqual(adapterUid.DeviceUuid.Uuid);
                            })
                            .ToList();
                        // Only a single match is accepted. With zero or several matches the
                        // adapter stays null and the policy leaves the choice to the graphics
                        // stack.
                        if (matchedGpus.Count == 1)
                        {
                            gpuAdapter = matchedGpus[0];
                        }
                        else if (matchedGpus.Count > 1)
                        {
                            _log.Warn(
                                $"Matched more than one GPU, not updating invariants.");
                        }
                        else
                        {
                            _log.Warn($"No GPUs matched reported rendering GPU: {requestedGpu}");
                        }
                    }
                    catch (Exception e)
                    {
                        // Any failure in topology lookup or matching is swallowed, so the method
                        // still returns a Vulkan policy, with a null adapter.
                        _log.Error(
                            $"Deferring to graphics stack as could not determine GPU to render to: {e}");
                    }
                    break;
                default:
                    _log.Info(
                        $"Deferring to graphics stack for {selectionInfo.GraphicsApiType}");
                    break;
            }

            // Listeners are called before the caller receives the policy.
            GraphicsApiTypeDetermined.TryInvoke(this, selectionInfo.GraphicsApiType);

            return new GraphicsPolicy
            {
                GpuAdapter = gpuAdapter,
                SelectionInfo = selectionInfo
            };
        }

        public async Task<bool> DetermineDxgiFlipModelSupportAsync(
            HardwareInfo.GpuAdapter? gpuAdapter)
        {
            // With no adapter, flip-model support is assumed to be present; this covers Graphene
            // policies and failed Nexus or Vulkan matches.
            if (!gpuAdapter.HasValue)
            {
                return true;
            }

            // Support is queried by the adapter's LUID, with the default value passed for the
            // second argument.
            return await _hardwareInfoModule.GetDxgiFlipModelSupportedAsync(gpuAdapter.Value.Luid,
                default);
        }
    }
}

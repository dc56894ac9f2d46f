/*
 * Builds the per-launch graphics configuration for the emulator from experiment flags, runtime
 * overrides and detected hardware. GetGraphicsSettingAsync asks the system settings module to
 * choose a graphics stack and GPU, and records the chosen stack in crash reports. It then combines
 * that choice with flip-model support, an MSAA cap, log and cache paths, and an
 * environment-variable plan built by GetEnvironmentVariables. That plan layers Vulkan layer
 * variables, a signal that WHPX is absent, trace file paths and, for some AMD Nexus setups, a
 * driver manifest path. A later write replaces an earlier one of the same name.
 */
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Nexus;
using Google.Hpe.Service.Properties;
using Google.Hpe.Service.RuntimeSettings;
using Google.Hpe.Service.SystemSettings;
using Google.Hpe.Service.Util;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.CrashUploader.Api;

using System.Collections.Generic;
using System;
using Google.Hpe.HardwareInfo;
using System.Threading.Tasks;
using System.IO;

namespace Google.Hpe.Service.KiwiEmulator
{
    public class GraphicsSettingsAdapter :
        Module<EmulatorCompatible>,
        IGraphicsSettingsAdapter
    {
        // This class is responsible for deciding what renderer, nexus, etc. to use.
        // This class can ask questions about the system like "Does this machine have
        // GPU X".

        private static readonly Logger _log = Logger.ForEnclosingType();
        private readonly IBssCrashReporter _crashReporter;
        private readonly IRuntimeSettingsModule _runtimeSettingsModuleRef;
        private readonly ISystemSettingsModule _systemSettingsModuleRef;
        private readonly ILogDirectory _logDirectory;
        /// <summary>
        /// Read once at construction, so every setting this instance returns uses the same window
        /// mode.
        /// </summary>
        private readonly WindowState.Types.Mode _defaultWindowMode;
        /// <summary>
        /// Built once from the vendor root directory and used only to look up a driver manifest for
        /// AMD Nexus launches.
        /// </summary>
        private readonly NexusSelection _nexusSelection;
        private readonly IBattlestarEnvironment _battlestarEnvironment;
        private readonly IVulkanLayerInfo _vulkanLayerInfo;

        public GraphicsSettingsAdapter(
            IBssCrashReporter crashReporter,
            IRuntimeSettingsModule runtimeSettingsModuleRef,
            ISystemSettingsModule systemSettingsModuleRef,
            ILogDirectory logDirectory,
            IBssConfigurationProvider bssConfigurationProvider,
            IBattlestarEnvironment battlestarEnvironment,
            IVulkanLayerInfo vulkanLayerInfo) : base(scopingName: null!)
        {
            _crashReporter = Require.NotNull(crashReporter);
            _runtimeSettingsModuleRef = Require.NotNull(runtimeSettingsModuleRef);
            _systemSettingsModuleRef = Require.NotNull(systemSettingsModuleRef);
            _logDirectory = Require.NotNull(logDirectory);
            _battlestarEnvironment = Require.NotNull(battlestarEnvironment);
            _defaultWindowMode = bssConfigurationProvider.DefaultWindowMode;
            _nexusSelection = new NexusSelection(_battlestarEnvironment.VendorRootDir);
            _vulkanLayerInfo = vulkanLayerInfo;
        }

        public async Task<EmulatorGraphicsSetting> GetGraphicsSettingAsync(ExperimentFlagSnapshot.Types.Features.Types.KiwiEmulatorFeature kiwiEmulatorFeature, ExperimentFlagSnapshot.Types.Features.Types.NexusFeature nexusFeature, ExperimentFlagSnapshot.Types.Features.Types.GfxstreamPerformanceFeature gfxstreamPerformanceFeature)
        {
            // The stack and GPU choice honours the runtime override mode, the flag that forces
            // guest ANGLE, and any overridden Vulkan device LUID. GpuAdapter may be null, and the
            // later steps check for that.
            GraphicsPolicy graphicsPolicy = await _systemSettingsModuleRef.DetermineGraphicsStackAndGpuAsync(_runtimeSettingsModuleRef.GraphicsStackOverrideMode, kiwiEmulatorFeature.ForceUseGuestAngle, _runtimeSettingsModuleRef.VulkanDeviceOverrideLuid);

            // Annotated before the remaining steps so that crash reports filed afterwards name the
            // selected stack.
            _crashReporter.UpdateAnnotation("graphics_stack", graphicsPolicy.SelectionInfo.GraphicsApiType.ToLaunchConfigurationGraphicsStack().ToString());

            // The flag is checked first, so when flip model is disabled by experiment the async
            // support probe never runs.
            bool dxgiFlipModelSupported = !gfxstreamPerformanceFeature.DisableDxgiFlipModel
                        && await _systemSettingsModuleRef.DetermineDxgiFlipModelSupportAsync(graphicsPolicy.GpuAdapter);
            var version = new Version();
            // True only for an Intel adapter whose driver version parses as 32.0.101.x with x from
            // 6559 to 6636. For example, 32.0.101.6600 matches, while 32.0.101.6558 and
            // 31.0.101.6600 do not. A three-part string such as 32.0.101 leaves Revision at -1 and
            // fails the match.
            bool enableIntelDeviceMemoryType = graphicsPolicy.GpuAdapter?.IsIntel == true
                && Version.TryParse(graphicsPolicy.GpuAdapter.Value.DriverVersion, out version)
                && version is
                {
                    Major: 32,
                    Minor: 0,
                    Build: 101,
                    Revision: >6558 and < 6637
                };

            var emulatorGraphicsSetting = new EmulatorGraphicsSetting
            {
                GraphicsStackSelectionInfo = graphicsPolicy.SelectionInfo,
                AsyncPresentFeatureEnabled = kiwiEmulatorFeature.EnableAsyncPresent,
                EnableGles32ForVulkan = kiwiEmulatorFeature.EnableGles32ForVulkan,
                RequestedGpu = graphicsPolicy.GpuAdapter,
                WindowMode = _defaultWindowMode,
                EnvironmentVariables = GetEnvironmentVariables(graphicsPolicy.SelectionInfo.GraphicsApiType, graphicsPolicy.GpuAdapter),
                DxgiFlipModelSupported = dxgiFlipModelSupported
            };

            // The MSAA cap needs the machine's RAM in megabytes, which is read from the hardware
            // provider once it is active.
            emulatorGraphicsSetting.MsaaSampleLimit = MsaaSampleLimit(kiwiEmulatorFeature, graphicsPolicy.GpuAdapter?.DeviceProperties, await WhenActive(_systemSettingsModuleRef.HardwareProvider).BlockingReturn(h => h.RamSizeMb));

            emulatorGraphicsSetting.VulkanMemoryLogFilePath = _logDirectory.GetLogFilePath(
                EmulatorSettings.Default.EmulatorLogsDirectoryName,
                EmulatorSettings.Default.VulkanMemoryLogFileName);

            emulatorGraphicsSetting.GpuCrashDumpFilePath = _logDirectory.GetLogFilePath(
                EmulatorSettings.Default.EmulatorLogsDirectoryName,
                EmulatorSettings.Default.GpuCrashDumpFileName);

            // The texture cache sits under the local app data directory, next to the trace files
            // named in GetEnvironmentVariables.
            emulatorGraphicsSetting.TextureCachePath = Path.Combine(_battlestarEnvironment.LocalAppDataDir, "texture_cache");

            emulatorGraphicsSetting.NexusAsyncPresentEnabled = nexusFeature.EnableAsyncPresent;

            return emulatorGraphicsSetting;
        }

        /// <summary>
        /// Returns the flag's MSAA limit only for a known, non-discrete GPU on a machine with at
        /// most 8192 MB of RAM, and 0 otherwise, including when no GPU was selected. Example: an
        /// integrated GPU with 8192 MB gives the flag value, while the same GPU with 16384 MB, or
        /// any discrete GPU, gives 0.
        /// </summary>
        private static int MsaaSampleLimit(ExperimentFlagSnapshot.Types.Features.Types.KiwiEmulatorFeature kiwiEmulatorFeature, VulkanDeviceProperties? requestedGpu, int ramSizeMb)
        {
            if (requestedGpu is { Discrete: false } && ramSizeMb <= 8192)
            {
                return (int)kiwiEmulatorFeature.MsaaSampleLimit;
            }
            return 0;
        }

        /// <summary>
        /// Returns a plan of variables to set and names to remove for the emulator process. Keys
        /// are compared without regard to case, so a later write under a differently cased name
        /// replaces the earlier entry. OverwritesSystemValue marks whether a value should replace
        /// one already present in the system environment.
        /// </summary>
        private EnvironmentVariableInfo GetEnvironmentVariables(GraphicsApiType graphicsApiType, GpuAdapter? adapter)
        {
            var envVariableinfo = new EnvironmentVariableInfo
            {
                ToSet = new Dictionary<string, ConfiguredEnvironmentVariable>(StringComparer.OrdinalIgnoreCase),
                ToRemove = new(StringComparer.OrdinalIgnoreCase)
            };

            // Vulkan layer variables are added first, so any later entry of the same name below
            // replaces them.
            if (graphicsApiType.HostUsesVulkan())
            {
                _log.Info($"setting environment variables for running Vulkan on the host for", $"{graphicsApiType.GetDescription()}");
                // The implicit instance layers enabled in runtime settings decide which variables
                // come back. Each one is marked to replace the system value, and its names to
                // remove are merged in.
                var layerVariables = _vulkanLayerInfo.GetEnvVariables(_runtimeSettingsModuleRef.GetEnabledImplicitInstanceLayers() );
                foreach (var (key, value) in layerVariables.ToSet)
                {
                    envVariableinfo.ToSet[key] = new ConfiguredEnvironmentVariable
                    {
                        Value = value,
                        OverwritesSystemValue = true,
                    };
                }
                envVariableinfo.ToRemove.UnionWith(layerVariables.ToRemove);
            }

            // Provide WHPX availability signal to downstream libs/processes.
            if (Retriever.IsWhpxPresent() != TriState.On)
            {
                // Set whenever WHPX is not reported as On, which covers both the absent state and
                // any undetermined state.
                envVariableinfo.ToSet["GOOGLE_PLAY_GAMES_NO_WHPX"] = new ConfiguredEnvironmentVariable
                {
                    Value = "true",
                    OverwritesSystemValue = true,
                };
            }

            // The trace paths are defaults only: OverwritesSystemValue is false, so a value
            // already set on the system is meant to be kept.
            var vPerfettoHostLogsPath = Path.Combine(_battlestarEnvironment.LocalAppDataDir, "host.trace");
            var vPerfettoGuestLogsPath = Path.Combine(_battlestarEnvironment.LocalAppDataDir, "guest.trace");
            var combinedFile = Path.Combine(_battlestarEnvironment.LocalAppDataDir, "combined.trace");
            envVariableinfo.ToSet["VPERFETTO_HOST_FILE"] = new ConfiguredEnvironmentVariable
            {
                Value = vPerfettoHostLogsPath,
                OverwritesSystemValue = false
            };
            envVariableinfo.ToSet["VPERFETTO_GUEST_FILE"] = new ConfiguredEnvironmentVariable
            {
                Value = vPerfettoGuestLogsPath,
                OverwritesSystemValue = false
            };
            envVariableinfo.ToSet["VPERFETTO_COMBINED_FILE"] = new ConfiguredEnvironmentVariable
            {
                Value = combinedFile,
                OverwritesSystemValue = false
            };
            // The driver manifest is considered only when the Nexus Vulkan stack is in use, the
            // adapter has a Nexus cab file, and its vendor id is AMD.
            if (graphicsApiType == GraphicsApiType.GraphicsApiVkNexus
                && !string.IsNullOrEmpty(adapter?.NexusCabFile)
                && adapter?.VendorId == GpuAdapter.AMD_VENDOR_ID)
            {
                // Only add VK_DRIVER_FILES for AMD due to issue when using VK_DRIVER_FILES
                // csharpier-ignore
                string? driverManifestPath = _nexusSelection.GetDriverFilesJson(adapter.Value);
                // A null or empty path from NexusSelection skips the variable, and the File.Exists
                // check below also skips it when the manifest is not on disk.
                if (!string.IsNullOrEmpty(driverManifestPath))
                {
                    // 1) set an environment variable for the vulkan loader to be able to find the driver base on the manifest
                    // provided
                    // https://github.com/KhronosGroup/Vulkan-Loader/blob/main/docs/LoaderDriverInterface.md#driver-discovery-on-windows
                    if (File.Exists(driverManifestPath))
                    {
                        envVariableinfo.ToSet["VK_DRIVER_FILES"] = new ConfiguredEnvironmentVariable
                        {
                            Value = driverManifestPath,
                            OverwritesSystemValue = false,
                        };
                    }
                } 
            }
            return envVariableinfo;
        }
    }
}

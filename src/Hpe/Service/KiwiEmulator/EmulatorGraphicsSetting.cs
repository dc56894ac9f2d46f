using Google.Hpe.HardwareInfo;
using Google.Hpe.Service.KiwiEmulator.Utils;
using Google.Hpe.Service.Properties;
using Google.Hpe.Service.RuntimeSettings;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using System;
using System.Collections.Generic;
using System.IO;

namespace Google.Hpe.Service.KiwiEmulator {
    // Data class that captures all relevant GPU settings before starting an emulator.
    public class EmulatorGraphicsSetting {
        private static readonly Logger _log = Logger.ForEnclosingType();

        // Points to the renderer we use (ANGLE, NUX, ...)
        public RuntimeSettingsModuleState.Types.GraphicsStackSelectionInfo GraphicsStackSelectionInfo { get; set; }

        // Choose the window mode. Currently we have two options windowed/fullscreen. Default is windowed.
        public WindowState.Types.Mode WindowMode { get; set; }

        // Indicates the MSAA sample count limit we've detected via our shader based capability validation
        // pipeline that succeeded. This will be applied at runtime to override the default geometry and
        // geometry_buffer MSAA levels that are specified in the container's config
        // Will be applied as 'ossenv' for all renderers, depending
        // on the RenderMakerType and Hdrbb (generalized to HDR Backbuffer) setting
        public int MsaaSampleLimit { get; set; }

        // Build the guest parameters but allow testing with any graphics stack
        public string KernelParameters {
            get {
                // Unknown stack types use the host ANGLE guest parameters, the same fallback as
                // BuildGraphicsEmulatorArg.
                switch (GraphicsStackSelectionInfo.GraphicsApiType) {
                    case GraphicsApiType.GraphicsApiTypeAngleHost:
                        return EmulatorSettings.Default.EmulatorGuestParametersHostAngle;

                    case GraphicsApiType.GraphicsApiTypeAngleGuest:
                        return EmulatorSettings.Default.EmulatorGuestParametersGuestAngle;

                    case GraphicsApiType.GraphicsApiTypeNexus:
                        return EmulatorSettings.Default.EmulatorGuestParametersNexus;

                    default:
                        return EmulatorSettings.Default.EmulatorGuestParametersHostAngle;
                }
            }
        }

        // GLES version to request from context creation
        public int SupportedGlesVersion {
            get {
                // Only host ANGLE is capped. Guest ANGLE, Nexus and unknown stacks take the value
                // chosen by EnableGles32ForVulkan.
                switch (GraphicsStackSelectionInfo.GraphicsApiType) {
                    case GraphicsApiType.GraphicsApiTypeAngleHost:
                        // 3.0 is currently the cap on host ANGLE as well, so we don't want to let apps
                        // attempt to create a 3.1+ context here. Guest ANGLE in theory could support more,
                        // but PG will only use this host ANGLE path if the guest GPU driver does not have
                        // 3.1+ driver support, so in 99%+ cases this 3.0 cap would be applicable.
                        return 196608;

                    default:
                        return EnableGles32ForVulkan
                            ? 196610
                            : 196609;

                }
            }
        }

        // Mesa's presence protocol enables experimentation with the asyncPresent + timeline
        // semaphores that are dependent on improved ID3D11Query-type behavior.
        // Currently this is required when using guest ANGLE, but that will expand to Nexus
        public bool AsyncPresentFeatureEnabled { get; set; }

        // Enables GLES 3.2 for PC > Android applications (only supported with Vulkan guest ANGLE)
        public bool EnableGles32ForVulkan { get; set; }

        // Whether or not nexus async present is enabled via the NexusEnableAsyncPresent flag
        public bool NexusAsyncPresentEnabled { get; set; }

        // The GPU that PG has picked that play games should use. This won't pick the GPU for Android Gmscore
        // (see EnvironmentVariableInfo.ANDROID_DGPU_PHYSICAL_DEVICE_ID)
        public GpuAdapter? RequestedGpu { get; set; }

        // GPU vendor invariants that will be sent to Clearcut for analytics purposes
        public GPUInvariants GpuInvariants => new GPUInvariants {
            GpuName = this.RequestedGpu?.Name ?? "",
            GpuAdapterRamBytes = (long?)this.RequestedGpu?.DedicatedSystemMemory ?? 0,
            GpuAdapterVramBytes = (long?)this.RequestedGpu?.DedicatedVideoMemory ?? 0,
            GpuDriverVersion = this.RequestedGpu?.DriverVersion ?? "",
            GpuManufacturer = this.RequestedGpu?.GetGpuManufacturerStringWithArchitecture() ?? "",
            GpuDriverCurrentness = (GraphicsDriverCurrentness)(this.RequestedGpu?.DriverCurrentness ?? GpuAdapter.DriverCurrentnessStatus.Unknown),
        };

        // LUID in bytes for the GPU used when running NUX
        public long? GpuRequestedDeviceLuid => RequestedGpu?.DeviceProperties?.UniqueIdentifier.Luid;

        // If provided, Kiwi will generate a log with allocations that cross the specified threshold.
        public string VulkanMemoryLogFilePath { get; set; }

        // If provided, Kiwi will generate a log containing the AMD GPU crash dump that was generated on GPU timeout.
        public string GpuCrashDumpFilePath { get; set; }

        // Checks to see if async present is supported
        public bool AsyncPresentSupported {
            get {
                // Timeline Semaphores are required for Guest Angle and Nexus. If they are not supported,
                // Mesa will fail to report the Presence Protocol, and no host acceleration will occur.
                return ((AsyncPresentFeatureEnabled && GraphicsStackSelectionInfo.GraphicsApiType == GraphicsApiType.GraphicsApiTypeAngleGuest && !IsIntel)
                    || NexusAsyncPresentSupported)
                    && TimelineSemaphoreSupported;
            }
        }

        // Only support async present when NexusAsyncPresent experiment is true
        private bool NexusAsyncPresentSupported {
            get {
                // This is true only when the experiment flag is set and Nexus is the selected
                // stack.
                return NexusAsyncPresentEnabled && GraphicsStackSelectionInfo.GraphicsApiType == GraphicsApiType.GraphicsApiTypeNexus;
            }
        }

        // Returns true if the selected GPU supports timeline semaphores. Default to false if this is not provided.
        private bool TimelineSemaphoreSupported => RequestedGpu?.DeviceProperties?.TimelineSemaphoreSupported ?? false;

        // Returns true if the selected GPU is Intel. Default to false if this is not provided.
        private bool IsIntel => RequestedGpu?.IsIntel ?? false;

        /// <summary>
        /// This is null when no GPU or device properties are known, and the builders then skip the
        /// UUID arguments.
        /// </summary>
        private string GpuRequestedDeviceUuid => RequestedGpu?.DeviceProperties?.UniqueIdentifier.DeviceUuid.ToJson();

        private string GpuRequestedDriverUuid => RequestedGpu?.DeviceProperties?.UniqueIdentifier.DriverUuid.ToJson();

        // Path to the folder Nexus will use to create and read pipeline cache files
        public string TextureCachePath { get; set; }

        // D3DKMT Dxgi Flip Model experiment setting enabled + detection through D3DKMT adapter check
        public bool DxgiFlipModelSupported { get; set; }

        public DecompressionMode Etc2Decompression(ExperimentFlagSnapshot.Types.Features features) {
            // Non-Nexus stacks always force decompression. On Nexus, pre-RDNA AMD devices follow
            // the experiment flag, RDNA devices skip decompression, and every other GPU, or no
            // GPU, is left Unspecified.
            return GraphicsStackSelectionInfo.GraphicsApiType switch {
                GraphicsApiType.GraphicsApiTypeNexus =>
                    RequestedGpu?.IsAmdPreRdnaDevice == true ? features.NexusFeature.NexusPreRdnaEtc2DecompressionMode
                    : RequestedGpu?.IsAmdRdnaDevice == true ? DecompressionMode.NoDecompress
                    : DecompressionMode.Unspecified,
                _ => DecompressionMode.ForceDecompress,
            };
        }

        public DecompressionMode AstcDecompression(ExperimentFlagSnapshot.Types.Features features) {
            // This uses the same selection as Etc2Decompression, but reads the ASTC experiment
            // flag for pre-RDNA AMD.
            return GraphicsStackSelectionInfo.GraphicsApiType switch {
                GraphicsApiType.GraphicsApiTypeNexus =>
                    RequestedGpu?.IsAmdPreRdnaDevice == true ? features.NexusFeature.NexusPreRdnaAstcDecompressionMode
                    : RequestedGpu?.IsAmdRdnaDevice == true ? DecompressionMode.NoDecompress
                    : DecompressionMode.Unspecified,
                _ => DecompressionMode.ForceDecompress,
            };
        }

        public bool NexusEnableAstcTranscoding(ExperimentFlagSnapshot.Types.Features features) {
            // A missing NexusFeature yields false instead of throwing.
            return features.NexusFeature?.NexusEnableAstcTranscoding == true;
        }

        // Environment variables that need to be set in order to use this setting
        internal EnvironmentVariableInfo EnvironmentVariables { get; set; }

        /// <summary>
        /// Builds the graphics argument required for the emulator
        /// </summary>
        /// <param name="show">true if show, false if hide</param>
        /// <param name="useMultiWindowStack"></param>
        /// <param name="maxNumberOfWindows">The max number of windows.</param>
        /// <param name="useHostComposition">Whether or not present should be called directly on the nexus provided render surface</param>
        /// <param name="name">The name of the argument to pass (either <c>gpu</c> or <c>dxgkrnl</c>).</param>
        /// <param name="value">The emulator argument.</param>
        public void BuildGraphicsEmulatorArg(bool show, bool useMultiWindowStack, int maxNumberOfWindows, bool useHostComposition, bool enableD3dPresent, out string name, out string value) {
            // Any unrecognised stack falls through to the "gpu" argument, matching the host ANGLE
            // defaults used elsewhere in this class.
            switch (GraphicsStackSelectionInfo.GraphicsApiType) {
                case GraphicsApiType.GraphicsApiTypeAngleHost:
                case GraphicsApiType.GraphicsApiTypeAngleGuest:
                default:
                    name = "gpu";
                    value = BuildGpuSetting(show, useMultiWindowStack, maxNumberOfWindows);
                    break;

                case GraphicsApiType.GraphicsApiTypeNexus:
                    name = "dxgkrnl";
                    value = BuildDxgKrnlSetting(show, useMultiWindowStack, maxNumberOfWindows, useHostComposition, enableD3dPresent);
                    break;
            }

        }

        /// <summary>
        /// Returns the argument string for Nexus (former DxgKrnl). It contains all settings that
        /// need to be set in order to run Emulator with Nexus.
        /// </summary>
        private string BuildDxgKrnlSetting(bool show, bool useMultiWindowStack, int maxNumberOfWindows, bool useHostComposition, bool enableD3dPresent) {
            // Entries are joined with commas in this order: the base Nexus setting, the
            // identifiers, multi-display, display, host composition, then D3D present.
            var parameters = new List<string>();

            if (!string.IsNullOrWhiteSpace(EmulatorSettings.Default.EmulatorGpuGuestAngleNexus))
            {
                parameters.Add(EmulatorSettings.Default.EmulatorGpuGuestAngleNexus);
            }

            // All three identifiers must be present before any are passed. A partial set is
            // dropped and only logged, so the emulator then starts without a pinned adapter.
            if (!string.IsNullOrWhiteSpace(GpuRequestedDeviceUuid) && !string.IsNullOrWhiteSpace(GpuRequestedDriverUuid) && GpuRequestedDeviceLuid.HasValue)
            {
                // The identifiers are joined into one comma-separated entry, e.g.
                // "gpu_uuid=<json>,driver_uuid=<json>,device_luid=123", which is then added as a
                // single element of the outer list.
                List<string> uniqueIdArgs = new List<string>();
                uniqueIdArgs.Add("gpu_uuid=" + this.GpuRequestedDeviceUuid);
                uniqueIdArgs.Add("driver_uuid=" + this.GpuRequestedDriverUuid);
                uniqueIdArgs.Add($"device_luid={this.GpuRequestedDeviceLuid}");
                parameters.Add(string.Join(",", uniqueIdArgs));
            }
            else
            {
                _log.Error($"Gpu UUID/LUID OR Driver UUID not found");
            }

            // The second argument is always false here, so the display entry carries the window
            // mode even when multi-display is requested.
            var display = BuildGpuDisplaySetting(show, false);

            if (useMultiWindowStack)
            {
                parameters.Add($"multi-display,max-num-displays={maxNumberOfWindows}");
            }

            if (!string.IsNullOrWhiteSpace(display))
            {
                parameters.Add(display);
            }

            if (useHostComposition)
            {
                parameters.Add($"is-host-composition=true");
            }

            if (enableD3dPresent)
            {
                parameters.Add($"enable-d3d=true");
            }

            // Null rather than an empty string is returned when no entry was collected. Callers
            // receive this through the out value of BuildGraphicsEmulatorArg.
            return parameters.Count > 0
                ? string.Join(",", parameters)
                : null;
        }

        private string BuildGpuRendererFeatures()
        {
            // Each flag becomes one "key=true" or "key=value" entry, e.g.
            // "usedxgiflipmodel=true,asyncpresent=true".
            var parameters = new List<string>();

            // Enables using DXGI's flip model in the Nexus renderer.
            // If enabled, Nexus will always create a temporary DXGI swap chain.
            // Otherwise it will choose between a DXGI and DirectComposition swap chain
            // based on whether AMDAGS device support was found (or VMWare)
            if (DxgiFlipModelSupported)
            {
                parameters.Add("usedxgiflipmodel=true");
            }

            if (AsyncPresentSupported)
            {
                parameters.Add("asyncpresent=true");
            }

            if (!string.IsNullOrWhiteSpace(GpuCrashDumpFilePath))
            {
                // Only the file name is passed, so any directory part of GpuCrashDumpFilePath is
                // not part of the argument.
                var gpuCrashFileName = Path.GetFileName(GpuCrashDumpFilePath);
                parameters.Add($"gpucrashfile={gpuCrashFileName}");
            }

            // An empty list gives an empty string, which the caller treats as no renderer
            // features.
            return string.Join(",", parameters);
        }

        /// <summary>
        /// Returns the argument string for GPU. It contains all settings that
        /// need to be set in order to run Emulator with GPU.
        /// </summary>
        private string BuildGpuSetting(bool show, bool useMultiWindowStack, int maxNumberOfWindows) {
            var parameters = new List<string>();

            // Nexus and unknown stacks give an empty base here. In that case the UUIDs, memory log
            // and renderer features are all skipped, and only the display entries remain.
            var gpu = GraphicsStackSelectionInfo.GraphicsApiType switch {
                GraphicsApiType.GraphicsApiTypeAngleHost => Properties.EmulatorSettings.Default.EmulatorGpuHostAngle,
                GraphicsApiType.GraphicsApiTypeAngleGuest => Properties.EmulatorSettings.Default.EmulatorGpuGuestAngle,
                _ => "",
            };
            if (!string.IsNullOrWhiteSpace(gpu))
            {
                // Optional settings are appended to the base GPU string so that they stay in the
                // same first entry, ahead of the multi-display and display entries.
                var gpuArgs = gpu;

                // Add memory log file if it's provided
                if (!string.IsNullOrWhiteSpace(VulkanMemoryLogFilePath))
                {
                    // Escape here incase the username the app is running under has any characters that would be interpreted wrong
                    var escapedMemoryLogFilePath = ArgumentUtils.EscapeIfNeeded(VulkanMemoryLogFilePath);
                    gpuArgs += $",vk_mem_file={escapedMemoryLogFilePath}";
                }

                // Unlike the Nexus path, the LUID is not required or passed here, and both UUIDs
                // go in only when both are present.
                if (!string.IsNullOrWhiteSpace(this.GpuRequestedDeviceUuid) && !string.IsNullOrWhiteSpace(this.GpuRequestedDriverUuid))
                {
                    gpuArgs += $",gpu_uuid=" + this.GpuRequestedDeviceUuid;
                    gpuArgs += $",driver_uuid=" + this.GpuRequestedDriverUuid;
                }

                // The renderer features are comma-separated themselves, so they are wrapped in
                // quotes to stay one value inside the outer comma list.
                var rendererFeatures = BuildGpuRendererFeatures();
                if (!string.IsNullOrWhiteSpace(rendererFeatures))
                {
                    gpuArgs += ",renderer-features=\"" + rendererFeatures + '"';
                }

                parameters.Add(gpuArgs);
            }

            if (useMultiWindowStack)
            {
                parameters.Add($"multi-display,max-num-displays={maxNumberOfWindows}");
            }

            var display = BuildGpuDisplaySetting(show, useMultiWindowStack);
            if (!string.IsNullOrWhiteSpace(display))
            {
                parameters.Add(display);
            }

            return parameters.Count > 0
                ? string.Join(",", parameters)
                : null;
        }

        private string BuildGpuDisplaySetting(bool show, bool useMultiWindowStack) {
            // The result is never empty. With multi-window and a visible window it is still
            // "displays=[[<refresh rate>]]", e.g. "displays=[[windowed,hidden,<refresh rate>]]"
            // for a hidden single window.
            return "displays=[["

                // Only specify window when we _don't_ want multiwindow, otherwise skip
                // and let the configs decide
                + string.Join(",", GetDisplayParams(useMultiWindowStack, show))
                + "]]";
        }

        // Used to construct a single display for Kiwi to boot
        private IEnumerable<string> GetDisplayParams(bool useMultiWindowStack, bool show) {
            // In multi-window mode the window mode is left to the configs. Modes other than
            // FullScreen and Windowed add nothing.
            if (!useMultiWindowStack) {
                var screenMode = WindowMode switch {
                    WindowState.Types.Mode.FullScreen => EmulatorSettings.Default.EmulatorFullScreen,
                    WindowState.Types.Mode.Windowed => EmulatorSettings.Default.EmulatorWindowed,
                    _ => null
                };

                if (screenMode != null) {
                    yield return screenMode;
                }
            }

            if (!show) {
                yield return "hidden";
            }

            // The refresh rate setting is always the last display parameter.
            yield return EmulatorSettings.Default.EmulatorGpuRefreshRate;
        }
    }
}

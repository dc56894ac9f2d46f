/*
 * Turns emulator state changes into a GPU driver nudge state that observers can read. Once the
 * phenotype flags controller is active, a loop watches emulator states and acts when the selected
 * GPU or the running launch configuration differs from the cached copies. It then fetches the GPU
 * adapters and picks one to nudge. It derives a nudge level from the adapter's driver currentness,
 * the AMD RDNA flags with an incompatible-snapshot reason, and a flag-supplied list of problem
 * driver versions. The result is written into the observable state, and the two caches are updated
 * as it goes.
 */
using Google.Hpe.Scoping;
using Google.Hpe.HardwareInfo;
using Google.Hpe.Service.Emulator;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Games.Service.HardwareInfo.API;
using Google.Play.Games.Service.Phenotype;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Hpe.Service.GpuDriverNudges
{
    public class GpuDriverNudgesModule : Google.Hpe.Scoping.Module<BssStages.Visible>, IGpuDriverNudgesModule
    {
        public GpuDriverNudgesModule(IEmulatorModule emulatorModule,
                                     IHardwareInfoModule hardwareInfoModule,
                                     IPhenotypeModule phenotypeModule)
        {
            _emulatorModule = Require.NotNull(emulatorModule);
            _hardwareInfoModule = Require.NotNull(hardwareInfoModule);
            // The phenotype module is only null-checked, not stored; only its FlagsController is
            // used, as the trigger for the observer loop below.
            Require.NotNull(phenotypeModule);
            _state = new MutableProtoObservable<GpuDriverNudgesState>(new GpuDriverNudgesState());

            // Placeholder cache: Luid 0 and an empty DriverVersion make HandleEmulatorState skip
            // the change logs until a real selection has been merged in.
            _lastSelectedGpu = new KiwiEmulatorState.Types.SelectedGpu()
            {
                Luid = 0,
                DriverVersion = "",
                VendorId = 0,
                IsRdna = false,
            };

            WhenActive(phenotypeModule.FlagsController)
                .AsyncCall(ObserveEmulatorStatesAsync);
        }

        private async Task ObserveEmulatorStatesAsync(IPhenotypeFlagsController phenotypeFlagsController, CancellationToken ct)
        {
            // Only the newest state of each change is used; the loop ends when ct is cancelled.
            await foreach (var (_, state) in _emulatorModule.ObservableEmulatorState.LatestChangesAsync(ct))
            {
                // States with neither a selected GPU nor a graphics stack are skipped and leave
                // both caches untouched.
                if (!state.HasSelectedGpu() && !state.HasSelectedGraphicsStack())
                {
                    continue;
                }

                // A state without SelectedGpu compares unequal to the non-null cache, so it counts
                // as changed.
                bool changed = !Object.Equals(state.SelectedGpu, _lastSelectedGpu);
                // A missing Running or LaunchConfig yields null, which equals the initial null
                // cache.
                bool isLaunchConfigChanged = !Object.Equals(state.Running?.LaunchConfig, _launchConfiguration);
                if (changed || isLaunchConfigChanged)
                {
                    // Adapters are queried again on every relevant change rather than reused.
                    var devices = await _hardwareInfoModule.GetGpuAdaptersAsync(ct);
                    HandleEmulatorState(phenotypeFlagsController, state, devices);
                }
            }
        }

        public IStateObservable<GpuDriverNudgesState> ObservableState
        {
            get => _state.AsStateObservable;
        }

        /// <summary>
        /// Any failure to start the shell handler is swallowed and only logged as a warning.
        /// </summary>
        public void LaunchHelpUrl()
        {
            try
            {
                Process.Start(new ProcessStartInfo(GpuDriverUpdateHelpUrl) { UseShellExecute = true });
            }
            catch
            {
                _log.Warn($"Failed to launch help url from gpu driver notification.");
            }
        }

        // Private methods.

        private void HandleEmulatorState(IPhenotypeFlagsController phenotypeFlagsController, EmulatorState srcState, IReadOnlyCollection<GpuAdapter> devices)
        {
            // Logs only once a non-zero LUID has been recorded, so the first selection is not
            // reported as a change.
            if (_lastSelectedGpu.Luid != 0 && srcState.SelectedGpu != null && srcState.SelectedGpu.Luid != _lastSelectedGpu.Luid)
            {
                _log.Info($"Detected a change in the selected rendering device luid {_lastSelectedGpu.Luid} -> ", $"{srcState.SelectedGpu.Luid}");
            }

            if (_lastSelectedGpu.DriverVersion != "" && srcState.SelectedGpu != null && srcState.SelectedGpu.DriverVersion != _lastSelectedGpu.DriverVersion)
            {
                _log.Info($"Detected a change in the selected rendering device driver version", $"{_lastSelectedGpu.DriverVersion} -> {srcState.SelectedGpu.DriverVersion}");
            }

            // The cache is merged in place because the field is readonly; GetNudgeLevel and the
            // LUID match below read the merged values.
            _lastSelectedGpu.MergeFrom(srcState.SelectedGpu);

            // NOTE: We do not expect any part of the launch configuration to change
            //       and so we can just cache the entire thing.
            GpuAdapter? gpuToNudge = devices.Cast<GpuAdapter?>().FirstOrDefault((GpuAdapter? d) => {
                    // An adapter below the minimum driver anywhere in the list wins over the
                    // selected one. The cast to nullable makes FirstOrDefault return null instead
                    // of a default struct, so ?? falls through to the LUID match.
                    return d.HasValue && d.Value.DriverCurrentness == GpuAdapter.DriverCurrentnessStatus.BELOW_MINIMUM;
                }) 
                ?? devices.Cast<GpuAdapter?>().FirstOrDefault((GpuAdapter? d) => {
                    // If no LUID matches either, gpuToNudge stays null and the level comes only
                    // from the graphics rule or is None.
                    return d?.Luid == _lastSelectedGpu.Luid;
                });

            var config = srcState.Running?.LaunchConfig;
            var nudgeLevel = GetNudgeLevel(phenotypeFlagsController, gpuToNudge, config);

            // Cached after the level is computed, so the observer loop compares the next state's
            // config against this one.
            _launchConfiguration = config;

            string vendor = gpuToNudge?.GetGpuManufacturerString() ?? "(Unknown)";
            string device = gpuToNudge?.Name ?? "(No GPU)";
            _log.Info($"Gpu driver nudge level: {nudgeLevel} vendor: {vendor} device: {device}");

            _state.Mutate((GpuDriverNudgesState state) =>
            {
                // Vendor and UniqueId are not compared, so a change in only those fields leaves
                // the state as it is.
                if (nudgeLevel == state.NudgeLevel && 
                    state.GpuName == gpuToNudge?.Name && 
                    state.GpuDriverVersion == gpuToNudge?.DriverVersion)
                {
                    return false;
                }

                state.NudgeLevel = nudgeLevel;
                
                if (gpuToNudge == null)
                {
                    state.ClearGpuName();
                    state.ClearGpuDriverVersion();
                    state.ClearGpuVendor();
                    state.ClearUniqueId();
                }
                else
                {
                    GpuAdapter gpu = gpuToNudge.Value;
                    state.GpuName = gpu.Name;
                    state.GpuVendor = gpu.GetGpuManufacturerString();
                    state.GpuDriverVersion = gpu.DriverVersion;
                    state.UniqueId = 
                        $"{gpu.VendorId:X4}" + 
                        $"_{gpu.DeviceId:X4}_{gpu.DriverVersion}";
                    state.GpuDriverVersionDisplayFormat = gpu.VendorId == GpuAdapter.NVIDIA_VENDOR_ID ?
                        ToNvidiaFormat(gpu.DriverVersion) : gpu.DriverVersion;
                }

                return true;
            });
        }

        private GpuDriverNudgesState.Types.NudgeLevel GetNudgeLevel(IPhenotypeFlagsController phenotypeFlagsController, GpuAdapter? gpuToNudge, LaunchConfiguration config)
        {
            // A null adapter or any other currentness value maps to None.
            var nudgeLevel = gpuToNudge?.DriverCurrentness switch
            {
                GpuAdapter.DriverCurrentnessStatus.BELOW_MINIMUM => GpuDriverNudgesState.Types.NudgeLevel.UpdateRequired,
                GpuAdapter.DriverCurrentnessStatus.STRONGLY_UPDATE_RECOMMENDED or
                    GpuAdapter.DriverCurrentnessStatus.UPDATE_RECOMMENDED => GpuDriverNudgesState.Types.NudgeLevel.UpdateRecommended,
                _ => GpuDriverNudgesState.Types.NudgeLevel.None,
            };

            // Default value of the following do no harm.
            bool enableNudgesForRdna = false;
            // Uses the cached selected GPU's vendor, not gpuToNudge's; non-AMD vendors keep the
            // flag false.
            if (_lastSelectedGpu.VendorId == GpuAdapter.AMD_VENDOR_ID)
            {
                enableNudgesForRdna = _lastSelectedGpu.IsRdna ?
                    phenotypeFlagsController.Flags.NexusFeature.EnableNexusNudgesAmdRdna :
                    phenotypeFlagsController.Flags.NexusFeature.EnableNexusNudgesAmdPreRdna;
            }

            var isSnapshotIncompatible =
                config != null && config.StackSelectReason == LaunchConfiguration.Types.GraphicsStackSelectReason.SnapshotIsIncompatible;
            // When it applies, Graphics replaces the currentness-based level.
            var shouldShowGraphicsNudges = enableNudgesForRdna && isSnapshotIncompatible;

            if (shouldShowGraphicsNudges)
            {
                nudgeLevel = GpuDriverNudgesState.Types.NudgeLevel.Graphics;
            }

            // The comma-separated crash list overrides every level above. Entries are trimmed and
            // blanks dropped, then matched exactly. With "1.2.3, 4.5.6:latest", driver "4.5.6"
            // gives DriverCrash, driver "1.2.3" gives GraphicsIssues, and the ":latest" form is
            // checked first.
            string driverNudgeCrashGpuVersions = phenotypeFlagsController.Flags.GraphicsDriverNudgesFeature?.WarnOnCrashDriverVersions!;
            if (gpuToNudge != null && !string.IsNullOrEmpty(driverNudgeCrashGpuVersions))
            {
                var gpuDriverVersion = gpuToNudge?.DriverVersion;

                if (!string.IsNullOrEmpty(gpuDriverVersion))
                {
                    var latestGpuDriverVersion = gpuDriverVersion + LatestMarker;
                    var gpuDriverVersions = driverNudgeCrashGpuVersions
                        .Split(',')
                        .Select((s) => s.Trim())
                        .Where((s) => !string.IsNullOrWhiteSpace(s))
                        .ToArray();

                    if (gpuDriverVersions.Contains(latestGpuDriverVersion))
                    {
                        nudgeLevel = GpuDriverNudgesState.Types.NudgeLevel.DriverCrash;
                    }
                    else if (gpuDriverVersions.Contains(gpuDriverVersion))
                    {
                        nudgeLevel = GpuDriverNudgesState.Types.NudgeLevel.GraphicsIssues;
                    }
                }
            }

            return nudgeLevel;
        }

        // Translate the driver version to the Nvidia display version number
        private string ToNvidiaFormat(string gpuDriverVersion)
        {
            // Null, empty or whitespace input is returned unchanged.
            if (string.IsNullOrWhiteSpace(gpuDriverVersion))
            {
                return gpuDriverVersion;
            }

            var tokens = gpuDriverVersion.Split('.');
            // Nvidia driver versions are : 31.0.15.3179
            // We need 531.79
            if (tokens.Length < 4)
            {
                // This should not happen.
                return gpuDriverVersion;
            }

            // Only digits of the last two segments are kept: "27.21.14.5671" gives "145671", whose
            // last five digits "45671" become "456.71".
            var rawVersion = new string((tokens[2] + tokens[3]).Where(char.IsDigit).ToArray());
            // Fewer than five digits cannot fill the three-plus-two layout, so the raw version is
            // returned.
            if (rawVersion.Length < 5)
            {
                return gpuDriverVersion;
            }

            var versionTail = rawVersion.Substring(rawVersion.Length - 5);
            return versionTail.Substring(0, 3) + "." + versionTail.Substring(3);
        }

        // Private data members.

        private readonly IEmulatorModule _emulatorModule;
        private readonly IHardwareInfoModule _hardwareInfoModule;
        /// <summary>
        /// The published nudge state, changed only through Mutate in HandleEmulatorState and
        /// exposed read-only through ObservableState.
        /// </summary>
        private readonly MutableProtoObservable<GpuDriverNudgesState> _state;

        private const string GpuDriverUpdateHelpUrl = @"https://support.example/help/?p=updategpudriver";

        private const string LatestMarker = ":latest";

        private static readonly Logger _log = Logger.ForEnclosingType();

        /// <summary>
        /// The last merged GPU selection, shared by the observer loop's change check, the change
        /// logs and the AMD flag choice.
        /// </summary>
        private readonly KiwiEmulatorState.Types.SelectedGpu _lastSelectedGpu;
        private LaunchConfiguration? _launchConfiguration;
    }
}

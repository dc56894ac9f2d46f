using System.ComponentModel;
using System.Diagnostics;
using Google.Hpe.Service.Util;
using Google.Play.Games.HardwareAssessor;
using Google.Play.Games.Logging;
using ServiceExitReason = Google.Play.Games.Metrics.ServiceExitReason;
using Google.Play.Games.Service.Resources;
using Google.Play.Games.Service.UI;
using Google.Play.Games.Observables;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Google.Hpe.Service.SystemCompatibility
{
    /// <summary>
    /// Checks on Windows that the machine can run the emulator VM: a 64-bit OS, and virtualization through the
    /// Windows hypervisor.
    /// </summary>
    internal sealed class SystemCompatibilityController : ISystemCompatibilityController
    {
        // IsProcessorFeaturePresent: virtualization is enabled in the firmware.
        private const uint PF_VIRT_FIRMWARE_ENABLED = 21;

        // The emulator VM's requirements: physical cores and memory it needs, and the logical processors it runs
        // games well with. Windows reports somewhat less than the installed 8 GB, what the firmware keeps back.
        private const int MinPhysicalCores = 4;
        private const int IdealLogicalCores = 8;
        private const int MinMemoryMb = 7 * 1024;

        // The Windows optional features that turn on the Windows hypervisor (on every edition of Windows) and the
        // Windows Hypervisor Platform, the API over it that user programs run VMs with.
        private const string HypervisorFeature = "VirtualMachinePlatform";
        private const string HypervisorPlatformFeature = "HypervisorPlatform";

        // DISM's exit code once it has turned a feature on, which takes effect when Windows restarts.
        private const int ErrorSuccessRebootRequired = 3010;

        // ERROR_CANCELLED: the user declined the elevation prompt.
        private const int ErrorCancelled = 1223;

        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly ISystemCompatibilityModule _module;
        private readonly MutableObservable<SystemCompatibilityResult> _state;
        private readonly IDialogService _dialogService;
        private readonly IProcessUtil _processUtil;
        private volatile Task _analysisLogging = Task.CompletedTask;

        public SystemCompatibilityController(ISystemCompatibilityModule module,
            MutableObservable<SystemCompatibilityResult> state, IDialogService dialogService, IProcessUtil processUtil)
        {
            _module = module;
            _state = state;
            _dialogService = dialogService;
            _processUtil = processUtil;
        }

        public Task<SystemCompatibilityResult> CheckCanLaunchAsync() =>
            Task.FromResult(Environment.Is64BitOperatingSystem
                ? SystemCompatibilityResult.Success
                : new SystemCompatibilityResult(IncompatibilityReason.Not64BitOperatingSystem));

        public async Task<SystemCompatibilityResult> CheckCompatibilityAsync(
            ISystemCompatibilityModule.SystemCompatibilityAnalysisStartOrigin origin)
        {
            // WMI blocks, so the analysis runs off the caller's thread.
            var (hypervisorPresent, firmwareEnabled, systemSpec, hypervisorPlatformOn) = await Task.Run(
                () => (IsHypervisorPresent(), IsProcessorFeaturePresent(PF_VIRT_FIRMWARE_ENABLED), ReadSystemSpec(),
                    IsOptionalFeatureEnabled(HypervisorPlatformFeature)));
            var result = new SystemCompatibilityResult(
                SystemCompatibilityResult.FromVirtualization(hypervisorPresent, firmwareEnabled).IncompatibilityReason)
            {
                // The emulator VM runs on the Windows Hypervisor Platform when that is on, else on the Windows
                // hypervisor: the one running, or the one to turn on.
                Assessment = new HardwareAssessment
                {
                    SystemSpec = systemSpec,
                    CurrentOrDesiredHypervisor = hypervisorPlatformOn
                        ? HypervisorType.WindowsHypervisorPlatform
                        : HypervisorType.Hyperv,
                    VirtualizationAssessment = new VirtualizationAssessment
                    {
                        VirtualizationState = hypervisorPresent || firmwareEnabled
                            ? VirtualizationRiskLevel.Secure
                            : VirtualizationRiskLevel.Disabled,
                    },
                    MinReqFailReasons = GetMinReqFailReasons(systemSpec),
                },
            };
            _state.Commit(result);
            if (_module.IsLoggingEnabled)
            {
                _analysisLogging = Task.Run(() => _log.Info(
                    $"Compatibility analysis ({origin}): hypervisor present: {hypervisorPresent}; ",
                    $"firmware virtualization enabled: {firmwareEnabled}; hypervisor platform on: {hypervisorPlatformOn}; ",
                    $"result: {result}"));
            }
            return result;
        }

        public async Task<SystemCompatibilityResult> EnableHypervisorAsync(SystemCompatibilityResult result)
        {
            if (!result.RequestsEnableHypervisor() && !result.RequestsForceEnableWhpx())
            {
                return result;
            }
            // Turning on the Windows hypervisor (or its platform) is a Windows optional feature change, made by DISM
            // with elevation; it takes effect once Windows restarts. Unless it was made, the result stands.
            var feature = result.RequestsForceEnableWhpx() ? HypervisorPlatformFeature : HypervisorFeature;
            _log.Warn($"The Windows hypervisor{(result.RequestsForceEnableWhpx() ? " platform" : "")} is not on; "
                + $"turning on the Windows feature {feature}");
            if (!await EnableOptionalFeatureAsync(feature))
            {
                return result;
            }
            var restartRequired = new SystemCompatibilityResult(IncompatibilityReason.RestartRequired)
            {
                Assessment = result.Assessment,
            };
            _state.Commit(restartRequired);
            return restartRequired;
        }

        /// <summary>
        /// Turns the Windows optional feature <paramref name="feature"/> on with DISM, elevated (Windows asks the
        /// user); whether it was turned on, to take effect when Windows restarts.
        /// </summary>
        private async Task<bool> EnableOptionalFeatureAsync(string feature)
        {
            var startInfo = new ProcessStartInfo("dism.exe",
                $"/Online /Enable-Feature /FeatureName:{feature} /All /NoRestart /Quiet")
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            try
            {
                using var process = _processUtil.StartWithFocus(startInfo, out _);
                if (process == null)
                {
                    _log.Warn($"DISM did not start to turn on {feature}");
                    return false;
                }
                await process.WaitForExitAsync();
                if (process.ExitCode == ErrorSuccessRebootRequired)
                {
                    _log.Info($"The Windows feature {feature} is turned on once Windows restarts");
                    return true;
                }
                // 0: the feature was on already, so a restart changes nothing.
                _log.Warn($"DISM did not turn on {feature}: exit code {process.ExitCode}");
                return false;
            }
            catch (Win32Exception e) when (e.NativeErrorCode == ErrorCancelled)
            {
                _log.Info($"The user declined turning on {feature}");
                return false;
            }
            catch (Exception e) when (e is Win32Exception or InvalidOperationException)
            {
                _log.Warn($"DISM could not be started to turn on {feature}: {e.Message}");
                return false;
            }
        }

        public async Task AskAndTryRestartAsync(SystemCompatibilityResult result, Action<ServiceExitReason> exitApp)
        {
            if (!result.RequiresRestart() && !result.RequestsRestart())
            {
                return;
            }
            var outcome = await _dialogService.ShowThemedDialogAsync(new DialogModel
            {
                Header = StringResources.RestartNeededForSettingsChangeTitle,
                Body = StringResources.RestartPcForHypervisorText,
                PrimaryAction = StringResources.GenericYesButtonText,
                SecondaryAction = StringResources.DialogCancelText,
            });
            if (outcome is DialogOutcome.Primary or DialogOutcome.PrimaryClose)
            {
                _log.Info("The user chose to restart Windows for the hypervisor");
                exitApp(ServiceExitReason.RestartGameAndServices);
            }
        }

        public Task WaitUntilAnalysisLoggingCompletesAsync() => _analysisLogging;

        public Task SetGhaxmIncompatibleAsync()
        {
            var current = _state.GetCurrentState();
            if (current.Assessment is { CurrentOrDesiredHypervisor: HypervisorType.Ghaxm } assessment)
            {
                _log.Warn("GHAXM can't run the emulator VM; later launches use the Windows Hypervisor Platform");
                _state.Commit(new SystemCompatibilityResult(current.IncompatibilityReason)
                {
                    Assessment = new HardwareAssessment
                    {
                        SystemSpec = assessment.SystemSpec,
                        MachineTier = assessment.MachineTier,
                        CurrentOrDesiredHypervisor = HypervisorType.WindowsHypervisorPlatform,
                    },
                });
            }
            return Task.CompletedTask;
        }

        /// <summary>The requirements <paramref name="spec"/> does not meet; a part Windows didn't tell (0) fails none.</summary>
        internal static IReadOnlyList<MinimumRequirementFailReason> GetMinReqFailReasons(SystemSpec spec)
        {
            var reasons = new List<MinimumRequirementFailReason>();
            if (spec.NumPhysicalCores is > 0 and < MinPhysicalCores)
            {
                reasons.Add(MinimumRequirementFailReason.MinCpuCoresNotMet);
            }
            if (spec.NumLogicalCores is > 0 and < IdealLogicalCores)
            {
                reasons.Add(MinimumRequirementFailReason.IdealCpuCoresNotMet);
            }
            if (spec.SystemMemoryMb is > 0 and < MinMemoryMb)
            {
                reasons.Add(MinimumRequirementFailReason.MinRamNotMet);
            }
            return reasons;
        }

        private static bool IsHypervisorPresent()
        {
            using var searcher = new ManagementObjectSearcher("SELECT HypervisorPresent FROM Win32_ComputerSystem");
            using var results = searcher.Get();
            foreach (var computerSystem in results)
            {
                using (computerSystem)
                {
                    return computerSystem["HypervisorPresent"] is true;
                }
            }
            return false;
        }

        /// <summary>
        /// The machine's memory, cores and slowest drive kind, from WMI; a part Windows doesn't tell stays 0 or
        /// <see cref="DriveType.Unknown"/>.
        /// </summary>
        private static SystemSpec ReadSystemSpec()
        {
            long memoryBytes = 0;
            int physicalCores = 0;
            foreach (var computerSystem in Query("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem"))
            {
                memoryBytes += Convert.ToInt64(computerSystem["TotalPhysicalMemory"] ?? 0L);
            }
            foreach (var processor in Query("SELECT NumberOfCores FROM Win32_Processor"))
            {
                physicalCores += Convert.ToInt32(processor["NumberOfCores"] ?? 0);
            }
            // MSFT_PhysicalDisk.MediaType: 3 is a hard disk, 4 a solid-state drive, anything else unspecified.
            var driveTypes = Query("SELECT MediaType FROM MSFT_PhysicalDisk", @"root\Microsoft\Windows\Storage")
                .Select(disk => Convert.ToInt32(disk["MediaType"] ?? 0) switch
                {
                    3 => DriveType.Hdd,
                    4 => DriveType.Ssd,
                    _ => DriveType.Unknown,
                })
                .ToList();
            return new SystemSpec
            {
                SystemMemoryMb = (int)(memoryBytes / (1024 * 1024)),
                NumPhysicalCores = physicalCores,
                NumLogicalCores = Environment.ProcessorCount,
                SlowestDriveType = driveTypes.Contains(DriveType.Hdd) ? DriveType.Hdd
                    : driveTypes.Contains(DriveType.Ssd) ? DriveType.Ssd
                    : DriveType.Unknown,
            };
        }

        /// <summary>Whether the Windows optional feature <paramref name="name"/> is on (installed, InstallState 1).</summary>
        private static bool IsOptionalFeatureEnabled(string name) =>
            Query($"SELECT InstallState FROM Win32_OptionalFeature WHERE Name = '{name}'")
                .Any(feature => Convert.ToUInt32(feature["InstallState"] ?? 0u) == 1);

        /// <summary>The objects a WMI query returns; none when WMI can't answer it.</summary>
        private static List<ManagementBaseObject> Query(string query, string scope = @"root\cimv2")
        {
            try
            {
                using var searcher = new ManagementObjectSearcher(scope, query);
                return searcher.Get().Cast<ManagementBaseObject>().ToList();
            }
            catch (Exception e) when (e is ManagementException or COMException or UnauthorizedAccessException)
            {
                _log.Warn($"WMI query failed ({query}): {e.Message}");
                return new List<ManagementBaseObject>();
            }
        }

        [DllImport("kernel32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool IsProcessorFeaturePresent(uint processorFeature);
    }
}

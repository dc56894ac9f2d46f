using Google.Play.Games.Logging;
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

        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly ISystemCompatibilityModule _module;
        private volatile Task _analysisLogging = Task.CompletedTask;

        public SystemCompatibilityController(ISystemCompatibilityModule module)
        {
            _module = module;
        }

        public Task<SystemCompatibilityResult> CheckCanLaunchAsync() =>
            Task.FromResult(Environment.Is64BitOperatingSystem
                ? SystemCompatibilityResult.Success
                : new SystemCompatibilityResult(IncompatibilityReason.Not64BitOperatingSystem));

        public async Task<SystemCompatibilityResult> CheckCompatibilityAsync(
            ISystemCompatibilityModule.SystemCompatibilityAnalysisStartOrigin origin)
        {
            // WMI blocks, so the analysis runs off the caller's thread.
            var (hypervisorPresent, firmwareEnabled) = await Task.Run(
                () => (IsHypervisorPresent(), IsProcessorFeaturePresent(PF_VIRT_FIRMWARE_ENABLED)));
            var result = SystemCompatibilityResult.FromVirtualization(hypervisorPresent, firmwareEnabled);
            if (_module.IsLoggingEnabled)
            {
                _analysisLogging = Task.Run(() => _log.Info(
                    $"Compatibility analysis ({origin}): hypervisor present: {hypervisorPresent}; ",
                    $"firmware virtualization enabled: {firmwareEnabled}; result: {result}"));
            }
            return result;
        }

        public Task<SystemCompatibilityResult> EnableHypervisorAsync(SystemCompatibilityResult result)
        {
            if (!result.RequestsEnableHypervisor())
            {
                return Task.FromResult(result);
            }
            // Turning on the Windows hypervisor is a Windows optional feature change: it needs an elevated
            // installer and a restart, which this unelevated service can't do. So this only reports that the
            // hypervisor has to be turned on and Windows restarted.
            _log.Warn("The Windows hypervisor is not running; it must be turned on and Windows restarted");
            return Task.FromResult(new SystemCompatibilityResult(IncompatibilityReason.RestartRequired));
        }

        public Task WaitUntilAnalysisLoggingCompletesAsync() => _analysisLogging;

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

        [DllImport("kernel32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool IsProcessorFeaturePresent(uint processorFeature);
    }
}

using System.Threading.Tasks;
using Google.Play.Games.Metrics;

namespace Google.Hpe.Service.SystemCompatibility
{
    /// <summary>
    /// Checks whether the machine can run the emulator VM, while the <see cref="ISystemCompatibilityModule"/> is active.
    /// </summary>
    public interface ISystemCompatibilityController
    {
        /// <summary>Checks what the program needs to launch at all (a 64-bit Windows).</summary>
        Task<SystemCompatibilityResult> CheckCanLaunchAsync();

        /// <summary>Analyses the machine's virtualization support; logs the analysis if the module's logging is on.</summary>
        Task<SystemCompatibilityResult> CheckCompatibilityAsync(
            ISystemCompatibilityModule.SystemCompatibilityAnalysisStartOrigin origin);

        /// <summary>Tries to mend a result that <see cref="SystemCompatibilityResult.RequestsEnableHypervisor"/>.</summary>
        Task<SystemCompatibilityResult> EnableHypervisorAsync(SystemCompatibilityResult result);

        /// <summary>
        /// When <paramref name="result"/> requires or requests a restart of Windows, asks the user whether to restart
        /// now; if so, calls <paramref name="exitApp"/> with the reason, to exit and restart the PC.
        /// </summary>
        Task AskAndTryRestartAsync(SystemCompatibilityResult result, Action<ServiceExitReason> exitApp);

        /// <summary>Completes once the logging of the last analysis has been written.</summary>
        Task WaitUntilAnalysisLoggingCompletesAsync();

        /// <summary>GHAXM can't run the emulator VM here: later launches use the Windows Hypervisor Platform.</summary>
        Task SetGhaxmIncompatibleAsync();
    }
}

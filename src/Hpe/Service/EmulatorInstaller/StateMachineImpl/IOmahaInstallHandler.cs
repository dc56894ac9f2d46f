using System.Threading;
using System.Threading.Tasks;

namespace Google.Hpe.Service.EmulatorInstaller.StateMachineImpl
{
    /// <summary>
    /// Responsible for handling Omaha installs.
    /// </summary>
    public interface IOmahaInstallHandler
    {
        /// <summary>
        /// Runs an Omaha install.
        /// </summary>
        Task RunInstallAsync(CancellationToken ct);

        /// <summary>
        /// Checks and resumes an existing install if present.
        /// </summary>
        Task<bool> CheckAndResumeExistingInstallAsync(CancellationToken ct);
    }
}

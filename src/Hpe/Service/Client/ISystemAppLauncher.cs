using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;

namespace Google.Hpe.Service.Client
{
    /// <summary>
    /// Launches system apps in the emulator.
    /// </summary>
    public interface ISystemAppLauncher : IScopeHosted
    {
        /// <summary>
        /// Launches the system app described by the given request, optionally for the given account.
        /// </summary>
        Task<bool> LaunchSystemAppAsync(
            V1.LaunchGameRequest request,
            IAccountController accountController = null);
    }
}

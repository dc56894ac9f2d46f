using Google.Hpe.Scoping;
using Google.Hpe.Service.V1;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Google.Hpe.Service.KiwiEmulator.DataWipeFix
{
    /// <summary>
    /// Interface for managing game installation after userdata wipe.
    /// </summary>
    public interface IGameInstallationManager: IScopeHosted, IScopeHost
    {
        /// <summary>
        /// Installs a list of games.
        /// </summary>
        /// <param name="installRequests">Install game requests.</param>
        /// <returns>The count of games install results.</returns>
        Task<int> InstallGamesAsync(List<InstallGameRequest> installRequests);
    }
}

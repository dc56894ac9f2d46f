using Google.Draroro.Scoping;
using Google.Draroro.Service.V1;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Google.Draroro.Service.KiwiEmulator.DataWipeFix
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

using Google.Hpe.Scoping;
using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Google.Hpe.Service.KiwiEmulator.DataWipeFix
{
    /// <summary>
    /// Manages game installation by handling the process of installing multiple games concurrently.
    /// </summary>
    public class GameInstallationManager : ScopeHosted, IGameInstallationManager
    {
        public GameInstallationManager(IAppLibraryModule appLibraryModule)
        {
            _appLibraryModule = Require.NotNull(appLibraryModule);
        }

        /// <summary>
        /// Attempts to install all games specified in the list of install requests.
        /// </summary>
        /// <param name="installRequests">The list of games to install.</param>
        /// <returns>The number of successful installations.</returns>
        public async Task<int> InstallGamesAsync(List<InstallGameRequest> installRequests)
        {
            // A null or empty list counts as zero installs rather than an error.
            if (installRequests == null || !installRequests.Any())
            {
                _log.Info("There are no game install requests to send.");
                return 0;
            }

            _log.Info($"Attempting to install {installRequests.Count} games.");

            // Select starts every install at once, so the requests run concurrently. Duplicate
            // requests are not merged and each is attempted.
            var installationTasks = installRequests.Select(TryInstallSingleGameAsync);
            // WhenAll cannot fault here, because each install turns its own exceptions into false.
            var results = await Task.WhenAll(installationTasks);

            // Failed and thrown installs both count as false, so this counts only the installs
            // that reported success.
            return results.Count(success => success);
        }

        /// <summary>
        /// Attempts to install a single game.
        /// </summary>
        /// <param name="request">The installation request for the game.</param>
        /// <returns>True if installation succeeded, otherwise false.</returns>
        private async Task<bool> TryInstallSingleGameAsync(InstallGameRequest request)
        {
            _log.Info($"Starting installation for {request.PackageName}...");

            try
            {
                // Runs the install against the controller through WhenActive. Any exception from
                // this call is caught below, so one failing game never cancels the others.
                bool success = await WhenActive(_appLibraryModule.Controller).AsyncReturn((ctrl, _) => ctrl.InstallAsync(request));

                if (success)
                {
                    _log.Info($"Successfully installed {request.PackageName}.");
                }
                else
                {
                    _log.Warn($"Failed to install {request.PackageName}.");
                }

                return success;
            }
            catch (Exception ex)
            {
                // Logs the failure and returns false instead of rethrowing, which keeps the batch
                // count going.
                _log.Error($"Exception during installation of {request.PackageName}: {ex:full}.");
                return false;
            }
        }

        private readonly IAppLibraryModule _appLibraryModule;
        private static readonly Logger _log = Logger.ForEnclosingType();
    }
}

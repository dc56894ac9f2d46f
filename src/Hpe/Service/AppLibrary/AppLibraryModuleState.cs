using System.Collections.Generic;
using System.Linq;
using Google.Hpe.Service.AppLibrary.Metrics;

namespace Google.Hpe.Service.AppLibrary
{
    /// <summary>
    /// State of the app library module: the PC games and the Android game library of each user.
    /// </summary>
    public sealed partial class AppLibraryModuleState
    {
        private const string SysUserLibraryIdString = "system_user_library";

        /// <summary>
        /// The id of the Android system user's game library. A new instance each time, as ids are
        /// mutable messages.
        /// </summary>
        public static AppLibraryId SysUserLibraryId => new(SysUserLibraryIdString);

        /// <summary>
        /// The newest modification time of any Android game library, 0 when none was modified.
        /// </summary>
        public long GlobalLastModificationTimestampMs() =>
            AndroidGameLibraries.Values.Select(library => library.LastModificationTimestampMs).DefaultIfEmpty(0).Max();

        /// <summary>
        /// Whether the package is installed as a PC game or in any Android game library.
        /// </summary>
        public bool IsAppInstalled(string packageName) =>
            (PcGames.TryGetValue(packageName, out var pcApp) && pcApp.InstalledGame != null) ||
            AndroidApps(packageName).Any(app =>
                app.StateCase is SingleApp.StateOneofCase.InstalledApp or SingleApp.StateOneofCase.Installed);

        /// <summary>
        /// Whether an install of the package is requested or under way (downloading or installing)
        /// in any Android game library. Failed, cancelled and finished installs are not.
        /// </summary>
        public bool IsAppInstallRequestedOrInstalling(string packageName) =>
            AndroidApps(packageName).Any(app =>
                app.StateCase == SingleApp.StateOneofCase.Installing ||
                app.UserInitiatedInstall?.Status is UserInitiatedInstall.Types.Status.InstallRequested
                    or UserInitiatedInstall.Types.Status.RequestedForInstall
                    or UserInitiatedInstall.Types.Status.InstallInProgress
                    or UserInitiatedInstall.Types.Status.Downloading
                    or UserInitiatedInstall.Types.Status.Installing);

        private IEnumerable<SingleApp> AndroidApps(string packageName) =>
            AndroidGameLibraries.Values
                .Select(library => library.AndroidGames.TryGetValue(packageName, out var app) ? app : null)
                .Where(app => app != null)!;
    }
}

using System.Collections.Generic;
using System.Linq;
using Google.Hpe.Service.AppLibrary;

namespace Google.Hpe.Service.KiwiEmulator.DataWipeFix
{
    public partial class UserAppLibrarySnapshot
    {
        /// <summary>
        /// The installed games of the snapshot, as the apps to offer for reinstall, under the keys of
        /// <see cref="InstalledGames"/>; empty when the snapshot holds none.
        /// </summary>
        public IReadOnlyDictionary<string, SingleApp> InstalledApps =>
            InstalledGames?.ToDictionary(game => game.Key, game => game.Value.Install)
            ?? new Dictionary<string, SingleApp>();

        /// <summary>Packages that were being installed when the snapshot was taken.</summary>
        public HashSet<string> InstallingPackages { get; set; }

        /// <summary>Packages that were being uninstalled when the snapshot was taken.</summary>
        public HashSet<string> UninstallingPackages { get; set; }
    }
}

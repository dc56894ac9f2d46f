using System.Collections.Generic;
using System.Linq;

namespace Google.Play.Games.Service.PcGameLibrary.Api
{
    /// <summary>
    /// State of the PC game library module: the PC games of each library.
    /// </summary>
    public sealed partial class PcGameLibraryModuleState
    {
        /// <summary>
        /// The package names of the games whose install completed, in any library.
        /// </summary>
        public static ISet<string> SelectCompletedInstallPackages(PcGameLibraryModuleState state) =>
            state.PcGameLibraries.Values
                .SelectMany(library => library.PcGames.Values)
                .Where(game => game.IsInstallComplete)
                .Select(game => game.PackageName)
                .ToHashSet();
    }
}

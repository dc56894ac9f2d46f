using Google.Hpe.Service.AppLibrary;
using System.Collections.Generic;

namespace Google.Hpe.Service.KiwiEmulator.DataWipeFix
{
    /// <summary>
    /// Defines operations for querying the foreground Google user and foreground user's installed app library set.
    /// </summary>
    public interface IForegroundAppLibraryQueries
    {
        /// <summary>
        /// Retrieves the Google identifier of the user currently active in the foreground.
        /// </summary>
        AppLibraryId GetForegroundAppLibraryId();

        /// <summary>
        /// Retrieves the list of games installed specifically for the current foreground user.
        /// </summary>
        /// <returns>A list of installed games for the given Google UserId.</returns>
        List<SingleApp> GetInstalledGamesForForegroundInstance();
    }
}

using System;
using System.Threading.Tasks;
using Google.Hpe.Service.V1;

namespace Google.Play.Games.Service.PcGameLibrary.Api
{
    /// <summary>
    /// One PC game of a library: launching, updating and uninstalling it.
    /// </summary>
    public interface IPcGameController
    {
        /// <summary>
        /// Launches the game. When given, <paramref name="requestForegroundControl"/> is handed the
        /// game's main window handle so that window can be brought to the foreground.
        /// </summary>
        Task<LaunchGameResult> LaunchGameAsync(
            LaunchGameRequest request, Action<nint>? requestForegroundControl = null);

        /// <summary>
        /// Updates the game.
        /// </summary>
        /// <returns>Whether the update was started and the game could be updated.</returns>
        Task<bool> UpdateGameAsync();

        /// <summary>
        /// Uninstalls the game. Its scope is invalidated once the game is gone.
        /// </summary>
        /// <returns>Whether the uninstall completed.</returns>
        Task<bool> UninstallGameAsync();
    }
}

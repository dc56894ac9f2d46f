using System.Threading.Tasks;
using Google.Hpe.Service.V1;

namespace Google.Play.Games.Service.AppLauncher.API
{
    /// <summary>
    /// Launches a game from outside the client (shortcuts, deep links): it finds the library that
    /// holds the game, asking the user to choose when several do.
    /// </summary>
    public interface IAppLauncherModule
    {
        /// <summary>
        /// Launches the game of the request; whether it was launched.
        /// </summary>
        Task<bool> LaunchAsync(LaunchGameRequest request);
    }
}

using System;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.V1;

namespace Google.Play.Games.Service.PcGameLibrary.Api.Session
{
    /// <summary>
    /// Runs the sessions of PC games: starts a game's process for an account and reports each
    /// launch.
    /// </summary>
    public interface IPcGameSessionModule : IModule<Visible>
    {
        /// <summary>
        /// Raised with the package name of each PC game launched.
        /// </summary>
        event EventHandler<string> AppLaunched;

        /// <summary>
        /// Launches a game of the legacy PC game library from its executable, elevated when
        /// <paramref name="requiresElevation"/>, for the account of <paramref name="accountScope"/>.
        /// </summary>
        Task<LaunchGameResult> LaunchLegacyGameAsync(
            GameLauncherDetails gameLauncherDetails,
            bool requiresElevation,
            LaunchGameRequest request,
            Scoped<IAccountController> accountScope);

        /// <summary>
        /// The executable that starts a game and the arguments it is started with.
        /// </summary>
        public record GameLauncherDetails(string ExecutablePath, string Arguments);
    }
}

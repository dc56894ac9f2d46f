using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.V1;
using Google.Play.Games.Observables;

namespace Google.Play.Games.Service.PcGameLibrary.Api
{
    /// <summary>
    /// One PC game library, giving access to the games it holds.
    /// </summary>
    public interface IPcGameLibraryController
    {
        /// <summary>
        /// The scope of the game with the given package name; invalidated when the library does
        /// not hold it (or, once the game is uninstalled, with a <see cref="PcGameUninstalledReason"/>).
        /// </summary>
        Scoped<IPcGameController> GetPcGameControllerScope(string packageName);

        /// <summary>
        /// The library's state: its games by package name.
        /// </summary>
        IStateObservable<PcGameLibraryState> PcGameLibraryState { get; }

        /// <summary>
        /// Installs the game of <paramref name="request"/> into the library; returns the game's scope, which becomes
        /// active once the install has started, or is invalidated when the game can't be installed.
        /// </summary>
        Scoped<IPcGameController> InstallGame(InstallGameRequest request);

        /// <summary>
        /// Cancels the running install of the game of <paramref name="request"/>, if there is one.
        /// </summary>
        Task CancelInstallAsync(CancelInstallRequest request);
    }
}

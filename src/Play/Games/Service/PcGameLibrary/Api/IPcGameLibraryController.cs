using Google.Hpe.Scoping;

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
    }
}

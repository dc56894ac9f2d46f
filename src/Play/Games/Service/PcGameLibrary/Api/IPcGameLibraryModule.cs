using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;

namespace Google.Play.Games.Service.PcGameLibrary.Api
{
    /// <summary>
    /// The module of the PC (PMI) game libraries: one library per instance, each holding the PC
    /// games installed through it.
    /// </summary>
    public interface IPcGameLibraryModule : IModule<Runnable>
    {
        /// <summary>
        /// The controller of the module's libraries, valid while the module is active.
        /// </summary>
        Scoped<IPcGameLibraryModuleController> Controller { get; }

        /// <summary>
        /// Uninstalls the PC game with the given package name, from whichever library holds it.
        /// </summary>
        /// <returns>Whether the uninstall was started and completed.</returns>
        Task<bool> UninstallGameAsync(string packageName);
    }
}

using System.Threading.Tasks;
using Google.Hpe.Service.AppLibrary;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.PcGameLibrary.Api;

namespace Google.Play.Games.Service.PcGameLibrary.PcGameLibraryState
{
    /// <summary>
    /// The state of the PC games: the libraries of the PC game module, and the legacy library kept
    /// in the app library's state.
    /// </summary>
    public interface IPcGameLibraryStateModule
    {
        /// <summary>
        /// The PC game libraries of the PC game module.
        /// </summary>
        IAsyncObservable<PcGameLibraryModuleState> GetPcGameLibraryModuleState();

        /// <summary>
        /// The legacy PC game library, once the app library has given its state.
        /// </summary>
        Task<IAsyncObservable<Api.PcGameLibraryState>> GetLegacyPcGameLibraryAsync();

        /// <summary>
        /// Gives the app library's state, from which the legacy PC game library is read.
        /// </summary>
        void SetAppLibraryObservable(MutableProtoObservable<AppLibraryModuleState> appLibraryModuleState);
    }
}

using System.Threading.Tasks;
using Google.Hpe.Service.V1;

namespace Google.Hpe.Service.KiwiEmulator.Window
{
    /// <summary>
    /// Interface for the emulator window controller, which handles showing and hiding of the emulator window.
    /// </summary>
    public interface IEmulatorWindowController
    {
        /// <summary>Processes the show window request. Will display the emulator window.</summary>
        /// <param name="request">Request to show the emulator window.</param>
        /// <returns>true if request succeeded, or false if the underlying window was in an incorrect state.</returns>
        public Task<bool> ShowAsync(ShowWindowRequest request);

        /// <summary>Processes the hide window request. Will hide the emulator window.</summary>
        /// <param name="request">Request to hide the emulator window.</param>
        /// <returns>true if request succeeded, or false if the underlying window was in an incorrect state.</returns>
        public Task<bool> HideAsync(HideWindowRequest request);
    }
}

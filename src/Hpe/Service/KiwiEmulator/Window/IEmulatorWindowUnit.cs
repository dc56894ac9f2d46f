using Google.Hpe.Scoping;
using Google.Play.Games.Observables;

namespace Google.Hpe.Service.KiwiEmulator.Window
{
    /// <summary>
    /// The interface for the emulator window unit, which manages the visibility state of the emulator window.
    /// </summary>
    public interface IEmulatorWindowUnit
    {
        /// <summary>
        /// Gets the emulator window's state.
        /// </summary>
        IStateObservable<EmulatorWindowState> ObservableEmulatorWindowState { get; }

        /// <summary>
        /// Controller interface for the emulator window.
        /// </summary>
        Scoped<IEmulatorWindowController> Controller { get; }
    }
}

namespace Google.Hpe.Service.KiwiEmulator.Window
{
    /// <summary>
    /// State of the emulator window as the virtual machine reports it.
    /// </summary>
    public sealed partial class EmulatorWindowState
    {
        /// <summary>
        /// Whether the emulator window is reported visible; false while no window is known.
        /// </summary>
        public bool IsVisible() => Window?.IsVisible() == true;

        /// <summary>
        /// Whether the host window handle of the emulator has been found.
        /// </summary>
        public bool IsHwndFound() => Window is { Hwnd: not 0 };
    }
}

namespace Google.Hpe.Service.V1
{
    /// <summary>
    /// State the emulator VM reports about itself: memory, display and its window.
    /// </summary>
    public sealed partial class KiwiVmState
    {
        /// <summary>
        /// Whether the VM has reported its window, that is a window state with a handle.
        /// </summary>
        public bool IsWindowReady() => WindowState != null && WindowState.Hwnd != 0;
    }
}

using System;

namespace Google.Hpe.Service.V1
{
    /// <summary>
    /// State of a window on the host: its mode, visibility and handle.
    /// </summary>
    public sealed partial class WindowState
    {
        /// <summary>
        /// Whether the window is reported visible.
        /// </summary>
        public bool IsVisible() => Visibility == Types.Visibility.Visible;

        /// <summary>
        /// Whether the window reports a mode at all (anything but unspecified).
        /// </summary>
        public bool IsModeKnown() => Mode != Types.Mode.Unspecified;

        /// <summary>
        /// The window handle as a native pointer (<see cref="IntPtr.Zero"/> when none is known).
        /// </summary>
        public IntPtr GetHwndAsPtr() => new IntPtr(Hwnd);

        /// <summary>
        /// Whether the window's handle has been found (a non-zero handle is reported).
        /// </summary>
        public bool IsHwndFound() => Hwnd != 0;
    }
}

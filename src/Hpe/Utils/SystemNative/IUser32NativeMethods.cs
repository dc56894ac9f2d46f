using System;

namespace Google.Hpe.Utils.SystemNative
{
    /// <summary>
    /// The user32 functions the service calls, behind an interface so callers can be given a fake.
    /// </summary>
    public interface IUser32NativeMethods
    {
        bool SetForegroundWindow(IntPtr windowHandle);

        /// <summary>
        /// ShowWindow with an SW_* command; returns whether the window was visible before.
        /// </summary>
        bool ShowWindow(IntPtr windowHandle, int showCommand);

        /// <summary>
        /// Whether the window is minimized.
        /// </summary>
        bool IsIconic(IntPtr windowHandle);

        /// <summary>
        /// FindWindowW; <see cref="IntPtr.Zero"/> if no top-level window matches.
        /// </summary>
        IntPtr FindWindow(string? className, string? windowName);

        bool PostMessage(IntPtr windowHandle, uint message, IntPtr wParam, IntPtr lParam);

        IntPtr GetAncestor(IntPtr windowHandle, NativeMethods.GA flags);

        /// <summary>
        /// Returns the id of the thread that created the window, and the id of its process in
        /// <paramref name="processId"/> (0 if the window is invalid).
        /// </summary>
        uint GetWindowThreadProcessId(IntPtr windowHandle, out int processId);

        /// <summary>
        /// Makes the window receive WM_CLIPBOARDUPDATE on every clipboard change.
        /// </summary>
        bool AddClipboardFormatListener(IntPtr windowHandle);

        bool RemoveClipboardFormatListener(IntPtr windowHandle);

        /// <summary>
        /// Shows <paramref name="reason"/> while the user logs off or shuts down, telling why the
        /// window's process blocks it.
        /// </summary>
        bool ShutdownBlockReasonCreate(IntPtr windowHandle, string reason);

        bool ShutdownBlockReasonDestroy(IntPtr windowHandle);

        /// <summary>
        /// SystemParametersInfoW for an action that reads a single int.
        /// </summary>
        bool SystemParametersInfoW(uint action, uint param, out int value, uint winIni);

        /// <summary>
        /// SystemParametersInfoW for an action that reads an array of ints.
        /// </summary>
        bool SystemParametersInfoW(uint action, uint param, int[] values, uint winIni);
    }
}

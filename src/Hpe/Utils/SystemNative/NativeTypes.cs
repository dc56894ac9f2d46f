using System;

namespace Google.Hpe.Utils.SystemNative
{
    /// <summary>
    /// Win32 values used with window procedures.
    /// </summary>
    public static class NativeTypes
    {
        /// <summary>
        /// Parent handle that makes a window message-only: never shown, it only receives messages.
        /// </summary>
        public static readonly IntPtr HWND_MESSAGE = new IntPtr(-3);

        /// <summary>
        /// WM_* window message numbers.
        /// </summary>
        public enum WindowMessage : uint
        {
            Destroy = 0x0002,
            ThemeChanged = 0x031A,
            LButtonDoubleClick = 0x0203,
            RButtonUp = 0x0205,
        }
    }
}

using System;
using System.Runtime.InteropServices;

namespace Google.Hpe.Utils.SystemNative
{
    /// <summary>
    /// The shell32 functions the service calls (the notification area icon), behind an interface
    /// so callers can be given a fake.
    /// </summary>
    public interface IShell32NativeMethods
    {
        /// <summary>
        /// Adds, modifies or deletes a notification area icon; the size field of
        /// <paramref name="data"/> is filled in by the implementation.
        /// </summary>
        bool Shell_NotifyIcon(NotifyIconMessage message, NOTIFYICONDATA data);

        /// <summary>
        /// What Shell_NotifyIcon does with the icon (NIM_*).
        /// </summary>
        public enum NotifyIconMessage : uint
        {
            Add = 0,
            Modify = 1,
            Delete = 2,
        }

        /// <summary>
        /// Which fields of <see cref="NOTIFYICONDATA"/> are valid (NIF_*).
        /// </summary>
        [Flags]
        public enum NotifyIconFlags : uint
        {
            Message = 0x01,
            Icon = 0x02,
            Tip = 0x04,
            Info = 0x10,
        }

        /// <summary>
        /// NOTIFYICONDATAW: the icon, its owner window and callback message, and its tooltip.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct NOTIFYICONDATA
        {
            public int cbSize;
            public IntPtr hWnd;
            public int uID;
            public NotifyIconFlags uFlags;
            public NativeTypes.WindowMessage uCallbackMessage;
            public IntPtr hIcon;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szTip;

            public uint dwState;
            public uint dwStateMask;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string szInfo;

            public uint uTimeoutOrVersion;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string szInfoTitle;

            public uint dwInfoFlags;
            public Guid guidItem;
            public IntPtr hBalloonIcon;
        }
    }
}

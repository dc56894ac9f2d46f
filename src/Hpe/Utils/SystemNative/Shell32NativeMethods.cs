using System.Runtime.InteropServices;

namespace Google.Hpe.Utils.SystemNative
{
    /// <summary>
    /// <see cref="IShell32NativeMethods"/> by P/Invoke into shell32.dll.
    /// </summary>
    public sealed class Shell32NativeMethods : IShell32NativeMethods
    {
        public bool Shell_NotifyIcon(
            IShell32NativeMethods.NotifyIconMessage message,
            IShell32NativeMethods.NOTIFYICONDATA data)
        {
            data.cbSize = Marshal.SizeOf<IShell32NativeMethods.NOTIFYICONDATA>();
            return NativeMethods.Shell_NotifyIconW(message, ref data);
        }

        private static class NativeMethods
        {
            [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool Shell_NotifyIconW(
                IShell32NativeMethods.NotifyIconMessage message,
                ref IShell32NativeMethods.NOTIFYICONDATA data);
        }
    }
}

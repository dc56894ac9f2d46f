using System;
using System.Runtime.InteropServices;

namespace Google.Hpe.Utils.SystemNative
{
    /// <summary>
    /// <see cref="IUser32NativeMethods"/> by P/Invoke into user32.dll.
    /// </summary>
    public sealed class User32NativeMethodsImpl : IUser32NativeMethods
    {
        /// <summary>
        /// The shared instance, for code that is not given one.
        /// </summary>
        public static User32NativeMethodsImpl Instance { get; } = new User32NativeMethodsImpl();

        public bool SetForegroundWindow(IntPtr windowHandle) => User32.SetForegroundWindow(windowHandle);

        public bool ShowWindow(IntPtr windowHandle, int showCommand) =>
            User32.ShowWindow(windowHandle, showCommand);

        public bool IsIconic(IntPtr windowHandle) => User32.IsIconic(windowHandle);

        public IntPtr FindWindow(string? className, string? windowName) =>
            User32.FindWindowW(className, windowName);

        public bool PostMessage(IntPtr windowHandle, uint message, IntPtr wParam, IntPtr lParam) =>
            User32.PostMessageW(windowHandle, message, wParam, lParam);

        public IntPtr GetAncestor(IntPtr windowHandle, NativeMethods.GA flags) =>
            User32.GetAncestor(windowHandle, (uint)flags);

        public uint GetWindowThreadProcessId(IntPtr windowHandle, out int processId) =>
            User32.GetWindowThreadProcessId(windowHandle, out processId);

        public bool AddClipboardFormatListener(IntPtr windowHandle) =>
            User32.AddClipboardFormatListener(windowHandle);

        public bool RemoveClipboardFormatListener(IntPtr windowHandle) =>
            User32.RemoveClipboardFormatListener(windowHandle);

        public bool ShutdownBlockReasonCreate(IntPtr windowHandle, string reason) =>
            User32.ShutdownBlockReasonCreate(windowHandle, reason);

        public bool ShutdownBlockReasonDestroy(IntPtr windowHandle) =>
            User32.ShutdownBlockReasonDestroy(windowHandle);

        public bool SystemParametersInfoW(uint action, uint param, out int value, uint winIni) =>
            User32.SystemParametersInfoW(action, param, out value, winIni);

        public bool SystemParametersInfoW(uint action, uint param, int[] values, uint winIni) =>
            User32.SystemParametersInfoW(action, param, values, winIni);

        private static class User32
        {
            [DllImport("user32.dll")]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool SetForegroundWindow(IntPtr hWnd);

            [DllImport("user32.dll")]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

            [DllImport("user32.dll")]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool IsIconic(IntPtr hWnd);

            [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            public static extern IntPtr FindWindowW(string? lpClassName, string? lpWindowName);

            [DllImport("user32.dll", SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool PostMessageW(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

            [DllImport("user32.dll")]
            public static extern IntPtr GetAncestor(IntPtr hwnd, uint gaFlags);

            [DllImport("user32.dll", SetLastError = true)]
            public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out int lpdwProcessId);

            [DllImport("user32.dll", SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool AddClipboardFormatListener(IntPtr hwnd);

            [DllImport("user32.dll", SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool RemoveClipboardFormatListener(IntPtr hwnd);

            [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool ShutdownBlockReasonCreate(IntPtr hWnd, string pwszReason);

            [DllImport("user32.dll", SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool ShutdownBlockReasonDestroy(IntPtr hWnd);

            [DllImport("user32.dll", SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool SystemParametersInfoW(uint uiAction, uint uiParam, out int pvParam, uint fWinIni);

            [DllImport("user32.dll", SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool SystemParametersInfoW(
                uint uiAction, uint uiParam, [In, Out] int[] pvParam, uint fWinIni);
        }
    }
}

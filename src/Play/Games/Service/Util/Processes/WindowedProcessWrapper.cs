using System;
using Google.Hpe.Utils;
using Google.Hpe.Utils.SystemNative;

namespace Google.Play.Games.Service.Util.Processes
{
    /// <summary>
    /// A <see cref="ProcessWrapper"/> for a program with a main window.
    /// <see cref="StartOrResume"/> starts the process, or, while it runs, brings its window back
    /// to the front (restoring it if minimized) instead of starting a second one.
    /// </summary>
    public abstract class WindowedProcessWrapper : ProcessWrapper
    {
        private const int SwRestore = 9;

        private readonly IUser32NativeMethods _user32NativeMethods;

        protected WindowedProcessWrapper(IJobObject jobObject, IUser32NativeMethods user32NativeMethods)
            : base(jobObject)
        {
            _user32NativeMethods = Require.NotNull(user32NativeMethods);
        }

        /// <summary>
        /// Starts the process if it is not running; otherwise shows its main window. Returns
        /// whether the process was started or its window brought to the front.
        /// </summary>
        public bool StartOrResume()
        {
            if (!HasStartedAndNotExited)
            {
                Start();
                return true;
            }

            Process!.Refresh();
            IntPtr mainWindow = Process.MainWindowHandle;
            if (mainWindow == IntPtr.Zero)
            {
                return false;
            }

            if (_user32NativeMethods.IsIconic(mainWindow))
            {
                _user32NativeMethods.ShowWindow(mainWindow, SwRestore);
            }

            return SetForegroundWindow(mainWindow);
        }

        /// <summary>
        /// Brings the window to the front; returns false for a null handle or if Windows refused.
        /// </summary>
        protected bool SetForegroundWindow(IntPtr windowHandle) =>
            windowHandle != IntPtr.Zero && _user32NativeMethods.SetForegroundWindow(windowHandle);
    }
}

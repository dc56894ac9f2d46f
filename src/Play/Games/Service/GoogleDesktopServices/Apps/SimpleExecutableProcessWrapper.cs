using System;
using System.Diagnostics;
using Google.Hpe.Utils;
using Google.Hpe.Utils.SystemNative;
using Google.Play.Games.Service.Util.Processes;

namespace Google.Play.Games.Service.GoogleDesktopServices.Apps
{
    /// <summary>
    /// Runs an executable (a PC game's installer or uninstaller) with its arguments, in the given
    /// job object. With shell execute the system starts it, so an executable that asks for
    /// elevation gets the elevation prompt.
    /// </summary>
    public sealed class SimpleExecutableProcessWrapper : WindowedProcessWrapper
    {
        private readonly string _fileName;
        private readonly string _arguments;
        private readonly bool _useShellExecute;

        private SimpleExecutableProcessWrapper(
            IJobObject jobObject,
            IUser32NativeMethods user32NativeMethods,
            string fileName,
            string arguments,
            bool useShellExecute)
            : base(jobObject, user32NativeMethods)
        {
            _fileName = Require.NotNull(fileName);
            _arguments = arguments ?? "";
            _useShellExecute = useShellExecute;
        }

        /// <summary>The process's main window; zero before it starts or while it has none.</summary>
        public IntPtr MainWindowHandle
        {
            get
            {
                if (!HasStartedAndNotExited)
                    return IntPtr.Zero;

                Process!.Refresh();
                return Process.MainWindowHandle;
            }
        }

        public override void Start()
        {
            Start(new Process
            {
                StartInfo = new ProcessStartInfo(_fileName, _arguments)
                {
                    UseShellExecute = _useShellExecute,
                },
            });
        }

        /// <summary>Creates <see cref="SimpleExecutableProcessWrapper"/>s.</summary>
        public class Factory
        {
            private readonly IUser32NativeMethods _user32NativeMethods;

            public Factory(IUser32NativeMethods user32NativeMethods)
            {
                _user32NativeMethods = Require.NotNull(user32NativeMethods);
            }

            public SimpleExecutableProcessWrapper Create(
                string fileName, string arguments, IJobObject jobObject, bool useShellExecute)
            {
                return new SimpleExecutableProcessWrapper(
                    jobObject, _user32NativeMethods, fileName, arguments, useShellExecute);
            }
        }
    }
}

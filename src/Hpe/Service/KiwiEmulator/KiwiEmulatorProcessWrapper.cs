using System;
using System.Diagnostics;
using System.IO;
using Google.Hpe.Utils;
using Google.Hpe.Utils.SystemNative;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.Util.Processes;

namespace Google.Hpe.Service.KiwiEmulator
{
    /// <summary>
    /// The emulator process: started from the configuration's executable with the generated
    /// arguments and environment, inside the service's job object. On <see cref="ProcessWrapper.Exit"/>
    /// it waits for a graceful exit that was already asked of the emulator, when there is one, and
    /// kills the process otherwise; <see cref="ExitMethod"/> then tells that it was killed.
    /// </summary>
    internal sealed class KiwiEmulatorProcessWrapper : WindowedProcessWrapper
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly string _emulatorArguments;
        private readonly IKiwiEmulatorConfiguration _configuration;
        private int _gracefulExitWaitTimeMs = (int)DefaultGracefulExitTimeout.TotalMilliseconds;

        public KiwiEmulatorProcessWrapper(
            string emulatorArguments,
            IKiwiEmulatorConfiguration configuration,
            IRecorderLogger recorderLogger,
            IJobObject jobObject,
            IKernel32NativeMethods kernel32NativeMethods,
            IUser32NativeMethods user32NativeMethods)
            : base(jobObject, user32NativeMethods)
        {
            _emulatorArguments = Require.NotNull(emulatorArguments);
            _configuration = Require.NotNull(configuration);
            Require.NotNull(recorderLogger);
            Require.NotNull(kernel32NativeMethods);
        }

        /// <summary>
        /// How this wrapper ended the process: <see cref="EmulatorExitMethod.Killed"/> once it had
        /// to kill it, else <see cref="EmulatorExitMethod.Unspecified"/> (the process exited on
        /// its own or as it was asked to).
        /// </summary>
        public EmulatorExitMethod ExitMethod { get; private set; } = EmulatorExitMethod.Unspecified;

        /// <summary>
        /// Whether the emulator was asked to exit on its own, so that exiting waits for it before
        /// killing the process.
        /// </summary>
        public bool WaitForEmulatorToExitGracefully { get; set; }

        /// <summary>How long exiting waits for a graceful exit; five seconds unless set.</summary>
        public void SetGracefulExitWaitTimeMs(int waitTimeMs)
        {
            _gracefulExitWaitTimeMs = waitTimeMs;
        }

        public override void Start()
        {
            string executable = Path.GetFullPath(_configuration.Executable);
            var process = new Process();
            process.StartInfo.FileName = executable;
            process.StartInfo.Arguments = _emulatorArguments;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.WorkingDirectory = Path.GetDirectoryName(executable) ?? "";

            EnvironmentVariableInfo environment = _configuration.EnvironmentVariables;
            foreach (var (name, variable) in environment.ToSet ?? new())
            {
                SetEnvironmentVariable(name, variable.Value, variable.OverwritesSystemValue);
            }

            foreach (var name in environment.ToRemove ?? new())
            {
                process.StartInfo.Environment.Remove(name);
            }

            _log.Info($"starting {executable}");
            Start(process);
        }

        protected override bool EndProcessGracefully(Process process)
        {
            if (WaitForEmulatorToExitGracefully && process.WaitForExit(_gracefulExitWaitTimeMs))
            {
                return true;
            }

            _log.Warn($"killing the emulator process (graceful exit awaited: {WaitForEmulatorToExitGracefully}).");
            ExitMethod = EmulatorExitMethod.Killed;
            return false;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Hpe.Utils
{
    /// <summary>
    /// Base for the service's child processes. <see cref="Start(Process)"/> starts the process,
    /// puts it in the job object (so it dies with the service), pumps its redirected output into
    /// <see cref="OutputDataReceived"/> / <see cref="ErrorDataReceived"/> line by line, and raises
    /// <see cref="Exited"/> with the exit code and uptime once it exits.
    /// <see cref="Exit"/> first tries <see cref="EndProcessGracefully"/>, then kills.
    /// </summary>
    public abstract class ProcessWrapper : IProcessWrapper, IDisposable
    {
        /// <summary>
        /// How long <see cref="Exit"/> waits for a graceful end before killing the process.
        /// </summary>
        protected static readonly TimeSpan DefaultGracefulExitTimeout = TimeSpan.FromSeconds(5);

        private readonly IJobObject _jobObject;
        private readonly Dictionary<string, string> _environmentVariables = new Dictionary<string, string>();
        private readonly Stopwatch _upTime = new Stopwatch();
        private AtomicBoolean _exitedRaised;
        private AtomicBoolean _isExiting;
        private bool _disposed;

        protected ProcessWrapper(IJobObject jobObject)
        {
            _jobObject = Require.NotNull(jobObject);
        }

        public event EventHandler<ExitInfoArgs>? Exited;

        public event IProcessWrapper.DataReceivedEventHandler? ErrorDataReceived;

        public event IProcessWrapper.DataReceivedEventHandler? OutputDataReceived;

        /// <summary>
        /// The started process, null before <see cref="Start(Process)"/>.
        /// </summary>
        protected Process? Process { get; private set; }

        /// <summary>
        /// True once <see cref="Exit"/> was called, so an exit seen afterwards was asked for.
        /// </summary>
        public bool IsExiting => _isExiting.Value;

        /// <summary>
        /// True while the process is started and has not exited.
        /// </summary>
        protected bool HasStartedAndNotExited
        {
            get
            {
                try
                {
                    return Process is { } process && !process.HasExited;
                }
                catch (InvalidOperationException)
                {
                    return false;
                }
            }
        }

        public int ExitCode =>
            (Process ?? throw new InvalidOperationException("The process was not started.")).ExitCode;

        public abstract void Start();

        /// <summary>
        /// Adds a variable to the environment of the process started next. If
        /// <paramref name="overwrite"/> is false, a value this process already has is kept.
        /// </summary>
        protected void SetEnvironmentVariable(string name, string value, bool overwrite)
        {
            Require.NotEmpty(name);
            if (!overwrite && Environment.GetEnvironmentVariable(name) != null)
            {
                return;
            }

            _environmentVariables[name] = value;
        }

        /// <summary>
        /// Starts <paramref name="process"/> as this wrapper's process.
        /// </summary>
        protected void Start(Process process)
        {
            Require.NotNull(process);
            Check.True(Process == null, "The process wrapper was already started.");
            Check.True(!_disposed, "The process wrapper is disposed.");

            foreach (var (name, value) in _environmentVariables)
            {
                process.StartInfo.Environment[name] = value;
            }

            bool redirectOutput = process.StartInfo.RedirectStandardOutput;
            bool redirectError = process.StartInfo.RedirectStandardError;
            if (redirectOutput)
            {
                process.OutputDataReceived += (_, e) => OutputDataReceived?.Invoke(this, e.Data);
            }

            if (redirectError)
            {
                process.ErrorDataReceived += (_, e) => ErrorDataReceived?.Invoke(this, e.Data);
            }

            process.EnableRaisingEvents = true;
            process.Exited += (_, _) => OnProcessExited(process);

            Process = process;
            _upTime.Start();
            process.Start();
            try
            {
                _jobObject.AddProcess(process);
            }
            catch
            {
                // A process outside the job would outlive the service; don't leave it running.
                KillProcess(process);
                throw;
            }

            if (redirectOutput)
            {
                process.BeginOutputReadLine();
            }

            if (redirectError)
            {
                process.BeginErrorReadLine();
            }
        }

        /// <summary>
        /// Asks the process to end on its own and returns whether it did. The default closes its
        /// main window and waits up to <see cref="DefaultGracefulExitTimeout"/>.
        /// </summary>
        protected virtual bool EndProcessGracefully(Process process)
        {
            return process.CloseMainWindow() &&
                process.WaitForExit((int)DefaultGracefulExitTimeout.TotalMilliseconds);
        }

        public void Exit()
        {
            _isExiting.Value = true;
            if (Process is not { } process || !HasStartedAndNotExited)
            {
                return;
            }

            bool ended;
            try
            {
                ended = EndProcessGracefully(process);
            }
            catch (InvalidOperationException)
            {
                ended = false;
            }

            if (!ended)
            {
                KillProcess(process);
            }
        }

        public Task WaitForExitAsync(CancellationToken cancellationToken = default) =>
            Process?.WaitForExitAsync(cancellationToken) ?? Task.CompletedTask;

        /// <summary>
        /// Waits up to <paramref name="milliseconds"/> for the process to exit and returns whether
        /// it did; true if it never started.
        /// </summary>
        public bool WaitForExit(int milliseconds) => Process?.WaitForExit(milliseconds) ?? true;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Ends a still running process and releases it.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed || !disposing)
            {
                return;
            }

            _disposed = true;
            Exit();
            Process?.Dispose();
        }

        private static void KillProcess(Process process)
        {
            try
            {
                process.Kill(entireProcessTree: true);
            }
            catch (InvalidOperationException)
            {
                // Already exited.
            }
        }

        private void OnProcessExited(Process process)
        {
            if (!_exitedRaised.CompareAndSet(false, true))
            {
                return;
            }

            _upTime.Stop();
            int exitCode;
            try
            {
                exitCode = process.ExitCode;
            }
            catch (InvalidOperationException)
            {
                exitCode = -1;
            }

            Exited?.Invoke(this, new ExitInfoArgs(exitCode, _upTime.ElapsedMilliseconds));
        }

        /// <summary>
        /// How the process ended: its exit code and how long it ran, in milliseconds.
        /// </summary>
        public class ExitInfoArgs : EventArgs
        {
            public ExitInfoArgs(int exitCode, long upTime)
            {
                ExitCode = exitCode;
                UpTime = upTime;
            }

            public int ExitCode { get; }

            /// <summary>
            /// Milliseconds from start to exit.
            /// </summary>
            public long UpTime { get; }
        }
    }
}

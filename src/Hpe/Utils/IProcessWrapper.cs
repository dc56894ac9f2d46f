using System;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Hpe.Utils
{
    /// <summary>
    /// A child process the service starts, watches and ends.
    /// </summary>
    public interface IProcessWrapper
    {
        /// <summary>
        /// Receives one line of the process's redirected output; null marks the end of the stream.
        /// </summary>
        delegate void DataReceivedEventHandler(object sender, string? data);

        /// <summary>
        /// Raised once when the process has exited.
        /// </summary>
        event EventHandler<ProcessWrapper.ExitInfoArgs> Exited;

        event DataReceivedEventHandler ErrorDataReceived;

        event DataReceivedEventHandler OutputDataReceived;

        /// <summary>
        /// The exit code; throws <see cref="InvalidOperationException"/> while the process has not
        /// exited (or was never started).
        /// </summary>
        int ExitCode { get; }

        void Start();

        /// <summary>
        /// Ends the process: gracefully where the wrapper knows how, otherwise by killing it.
        /// </summary>
        void Exit();

        /// <summary>
        /// Completes when the process has exited, at once if it never started.
        /// </summary>
        Task WaitForExitAsync(CancellationToken cancellationToken = default);
    }
}

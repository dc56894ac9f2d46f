using System;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Play.Games.Service.Util.Processes
{
    /// <summary>
    /// Starts windowed programs and brings their window to the front.
    /// </summary>
    public interface IWindowedProcessWrapperUtil
    {
        /// <summary>Starts the program, or brings its window to the front if it runs already.</summary>
        void StartOrResume(WindowedProcessWrapper processWrapper);

        /// <summary>
        /// Waits, checking every <paramref name="pollInterval"/>, until the started program's main
        /// window is shown and brought to the front; false when the program exits or
        /// <paramref name="timeout"/> passes first. Throws <see cref="OperationCanceledException"/>
        /// when <paramref name="cancellationToken"/> is cancelled.
        /// </summary>
        Task<bool> EnsureWindowComesToForegroundAsync(
            WindowedProcessWrapper processWrapper,
            TimeSpan pollInterval,
            TimeSpan timeout,
            CancellationToken cancellationToken);
    }
}

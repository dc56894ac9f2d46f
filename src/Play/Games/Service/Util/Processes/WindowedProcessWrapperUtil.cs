using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Play.Games.Service.Util.Processes
{
    /// <summary>
    /// Starts windowed programs and polls until their window comes to the front.
    /// </summary>
    public sealed class WindowedProcessWrapperUtil : IWindowedProcessWrapperUtil
    {
        public void StartOrResume(WindowedProcessWrapper processWrapper) => processWrapper.StartOrResume();

        public async Task<bool> EnsureWindowComesToForegroundAsync(
            WindowedProcessWrapper processWrapper,
            TimeSpan pollInterval,
            TimeSpan timeout,
            CancellationToken cancellationToken)
        {
            var stopwatch = Stopwatch.StartNew();
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // An exited program has no window to show, and StartOrResume would start it again.
                if (processWrapper.WaitForExit(0))
                {
                    return false;
                }

                // While the program runs, StartOrResume only shows its main window, once it has one.
                if (processWrapper.StartOrResume())
                {
                    return true;
                }

                if (stopwatch.Elapsed >= timeout)
                {
                    return false;
                }

                await Task.Delay(pollInterval, cancellationToken);
            }
        }
    }
}

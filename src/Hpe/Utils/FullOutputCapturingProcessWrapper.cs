using System;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;

namespace Google.Hpe.Utils
{
    /// <summary>
    /// A <see cref="SimpleProcessWrapper"/> that keeps everything the process writes to its
    /// redirected standard output and error, to be read as a whole once the process has exited.
    /// The start info must redirect both streams.
    /// </summary>
    public class FullOutputCapturingProcessWrapper : SimpleProcessWrapper
    {
        private readonly StringBuilder _output = new StringBuilder();
        private readonly StringBuilder _error = new StringBuilder();
        private readonly TaskCompletionSource _outputEnded =
            new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly TaskCompletionSource _errorEnded =
            new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        public FullOutputCapturingProcessWrapper(IJobObject jobObject, ProcessStartInfo startInfo)
            : base(jobObject, startInfo)
        {
            OutputDataReceived += (_, data) => Capture(_output, _outputEnded, data);
            ErrorDataReceived += (_, data) => Capture(_error, _errorEnded, data);
        }

        /// <summary>
        /// Waits for the process to exit and returns its whole standard output, lines joined by
        /// <see cref="Environment.NewLine"/>.
        /// </summary>
        public Task<string> ReadAllStandardOutputAfterExitAsync() =>
            ReadAllAfterExitAsync(_output, _outputEnded, startInfo => startInfo.RedirectStandardOutput);

        /// <summary>
        /// Waits for the process to exit and returns its whole standard error, lines joined by
        /// <see cref="Environment.NewLine"/>.
        /// </summary>
        public Task<string> ReadAllStandardErrorAfterExitAsync() =>
            ReadAllAfterExitAsync(_error, _errorEnded, startInfo => startInfo.RedirectStandardError);

        private async Task<string> ReadAllAfterExitAsync(
            StringBuilder text,
            TaskCompletionSource ended,
            Func<ProcessStartInfo, bool> isRedirected)
        {
            await WaitForExitAsync().ConfigureAwait(false);
            // A stream that was not redirected is never read, so it never reports its end.
            if (Process != null && isRedirected(Process.StartInfo))
            {
                await ended.Task.ConfigureAwait(false);
            }

            lock (text)
            {
                // Every line was stored with a line break after it; the last one is dropped.
                return text.Length == 0
                    ? ""
                    : text.ToString(0, text.Length - Environment.NewLine.Length);
            }
        }

        private static void Capture(StringBuilder text, TaskCompletionSource ended, string? line)
        {
            if (line == null)
            {
                ended.TrySetResult();
                return;
            }

            lock (text)
            {
                text.Append(line).Append(Environment.NewLine);
            }
        }
    }
}

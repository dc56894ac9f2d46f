/*
 * Runs vulkaninfo through cmd when Initialize is called and collects its output for feedback
 * reports. When the process exits, its stderr and stdout are read, joined, redacted and stored in
 * _vulkanInfoOutput. CollectOutputAsync awaits that result, writes it to a log file if one is not
 * already present and stores it in the session info. Dispose runs the cleanup that Initialize
 * registered.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Google.Play.Games.Feedback;
using Google.Play.Games.Feedback.LogFilesCollectors;
using Google.Play.Games.Logging;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.Feedback.LogFilesCollectors
{
    /// <inheritdoc cref="ILogFilesCollector"/>
    public class VulkanInfoFileCollector :
        ILogFilesCollector,
        IDisposable
    {
        private readonly IJobObject _jobObjectRef;
        private readonly PiiRedactor _piiRedactor;
        private readonly IBattlestarEnvironment _battlestarEnvironment;
        /// <summary>
        /// Set once when the process output has been read; if reading fails it is never completed,
        /// so CollectOutputAsync waits until its token is canceled.
        /// </summary>
        private readonly TaskCompletionSource<string> _vulkanInfoOutput = new TaskCompletionSource<string>();
        /// <summary>
        /// Filled by Initialize and run in order by Dispose.
        /// </summary>
        private readonly List<Action> _disposalActions = new List<Action>();

        private const string VulkanInfoFilename = @"vulkaninfo.log";

        private static readonly Logger _log = Logger.ForEnclosingType();

        public VulkanInfoFileCollector(
            IJobObject jobObjectRef,
            PiiRedactor piiRedactor,
            IBattlestarEnvironment battlestarEnvironment)
        {
            _jobObjectRef = Require.NotNull(jobObjectRef);
            _piiRedactor = Require.NotNull(piiRedactor);
            _battlestarEnvironment = Require.NotNull(battlestarEnvironment);
        }

        public void Initialize()
        {
            // Prefers vulkaninfo.exe in the service directory; when that directory is empty or the
            // file is missing, the bare name is used and cmd resolves it. For example, an empty
            // ServiceExeDir gives "vulkaninfo.exe".
            string vulkanInfoExecutablePath = string.Empty;
            if (!string.IsNullOrEmpty(_battlestarEnvironment.ServiceExeDir))
            {
                vulkanInfoExecutablePath        = Path.Combine(_battlestarEnvironment.ServiceExeDir, "vulkaninfo.exe");
            }
            if (string.IsNullOrEmpty(vulkanInfoExecutablePath) || !File.Exists(vulkanInfoExecutablePath))
            {
                vulkanInfoExecutablePath        = "vulkaninfo.exe";
            }
            _log.Info($"Using vulkaninfo: {vulkanInfoExecutablePath}");

            ArgumentStringBuilder argsBuilder = new ArgumentStringBuilder();
            argsBuilder.Append("/c");
            argsBuilder.Append(vulkanInfoExecutablePath);

            // Both streams are redirected so the wrapper can read them after exit, and no console
            // window is shown.
            var vulkanInfoProcessStartInfo = new ProcessStartInfo("cmd")
            {
                Arguments = argsBuilder.ToString(),
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };

            var vulkanInfoProcess = new FullOutputCapturingProcessWrapper(_jobObjectRef,
                vulkanInfoProcessStartInfo);
            // Subscribed before Start so that an exit cannot happen unobserved.
            vulkanInfoProcess.Exited += OnProcessExited;
            // Lets Dispose stop the process and detach the handler if collection is abandoned.
            _disposalActions.Add(() => Cleanup());
            vulkanInfoProcess.Start();

            // Interior methods
            // ----------------

            async Task WaitForResultsAsync()
            {
                _log.Info($"VulkanInfo complete");

                try
                {
                    // Both reads are started before Cleanup exits the process.
                    Task<string> stdoutTask = vulkanInfoProcess.ReadAllStandardOutputAfterExitAsync();
                    Task<string> stderrTask = vulkanInfoProcess.ReadAllStandardErrorAfterExitAsync();

                    Cleanup();

                    string stdout = await stdoutTask;
                    // Stderr comes first, then a newline, then stdout, and the result is trimmed;
                    // with empty stderr and stdout "X" the result is "X".
                    string joined = (await stderrTask + Environment.NewLine + stdout).Trim();

                    string redacted = _piiRedactor.RedactVulkanInfo(joined);

                    _vulkanInfoOutput.SetResult(redacted);
                }
                catch (Exception ex)
                {
                    // Any failure here leaves _vulkanInfoOutput incomplete.
                    _log.Error($"Error reading VulkanInfo report [{ex}]");
                }
            }

            // --------------

            void Cleanup()
            {
                try
                {
                    // Detaching the handler first keeps the exit call from starting another result
                    // read; errors are ignored because this runs from both the result path and
                    // Dispose.
                    vulkanInfoProcess.Exited -= OnProcessExited;
                    vulkanInfoProcess.Exit();
                }
                catch
                {
                    // Do nothing
                }
            }

            // --------------

            void OnProcessExited(
                object sender,
                EventArgs ea)
            {
#pragma warning disable CS4014 // Call is not awaited, continuing...
                // Not awaited because event handlers return void; WaitForResultsAsync catches its
                // own exceptions.
                WaitForResultsAsync();
#pragma warning restore CS4014 // Call is not awaited, continuing...
            }
        }

        public void Dispose()
        {
            foreach (Action action in _disposalActions)
            {
                action();
            }
        }

        public async Task CollectOutputAsync(
            LaunchFeedbackRequestData request,
            DirectoryInfo logDirectory,
            SessionDependentOutput sessionDependentOutput,
            System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                // Waits for the redacted output or for cancellation, whichever comes first.
                string vulkanInfoOutput = await _vulkanInfoOutput.Task.WaitAsync(cancellationToken);

                cancellationToken.ThrowIfCancellationRequested();

                string vulkanInfoFilepath = Path.Combine(logDirectory.FullName, VulkanInfoFilename);

                // If there is a previous attempt to add the file, we do not add a new one.
                if (!File.Exists(vulkanInfoFilepath))
                {
                    _log.Info($"Writing Vulkan output");
                    File.WriteAllText(vulkanInfoFilepath, vulkanInfoOutput);
                }

                // Session info is updated even when the log file already existed.
                WriteVulkanInfoOutput(
                   sessionDependentOutput,
                   vulkanInfoOutput);
            }
            catch (Exception ex)
            {
                // Cancellation and I/O failures are logged, not rethrown, so other collectors are
                // unaffected.
                _log.Error($"Error writing VulkanInfo output [{ex}]");
            }
        }

        private static void WriteVulkanInfoOutput(
            SessionDependentOutput output,
            string vulkanInfoOutput)
        {
            // Session info is shared, so it is written under its mutex.
            using (Lock.On(output.SessionInfoMutex))
            {
                output.SessionInfo.VulkanInfoReport = vulkanInfoOutput;
            }
        }
    }
}

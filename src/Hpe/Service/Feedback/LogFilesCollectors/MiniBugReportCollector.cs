using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using Google.Play.Games.Feedback.LogFilesCollectors;

namespace Google.Hpe.Service.Feedback.LogFilesCollectors
{
    /// <summary>
    /// Asks the guest for its mini bug report and writes what it returns (the collected dumps) into the report
    /// directory; an empty answer (no emulator, nothing collected) adds no file.
    /// </summary>
    public class MiniBugReportCollector : ILogFilesCollector
    {
        private const string MiniBugReportFileName = "mini_bug_report.log";

        private readonly Func<CancellationToken, Task<string>> _launchCollectionAsync;

        public MiniBugReportCollector(Func<CancellationToken, Task<string>> launchCollectionAsync)
        {
            _launchCollectionAsync = Require.NotNull(launchCollectionAsync);
        }

        public void Initialize()
        {
        }

        public async Task CollectOutputAsync(LaunchFeedbackRequestData request, DirectoryInfo logDirectory,
            SessionDependentOutput sessionDependentOutput, CancellationToken cancellationToken)
        {
            var miniBugReport = await _launchCollectionAsync(cancellationToken);
            if (string.IsNullOrEmpty(miniBugReport))
            {
                return;
            }

            await File.WriteAllTextAsync(
                Path.Combine(logDirectory.FullName, MiniBugReportFileName), miniBugReport, cancellationToken);
        }

        public void Dispose()
        {
        }
    }
}

/*
 * Adds the current session's crash report search URL to the shared session info as a log entry
 * named crash_report_search_url.log; nothing is written to disk. When the provider returns null or
 * an empty string, no entry is added. Initialize and Dispose do nothing.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Service.CrashUploader;
using Google.Hpe.Utils;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using Google.Play.Games.Feedback;
using Google.Play.Games.Feedback.LogFilesCollectors;

namespace Google.Hpe.Service.Feedback.LogFilesCollectors
{
    public class CrashReportUrlLogCollector : ILogFilesCollector
    {
        private const string CrashReportSearchUrlFileName = "crash_report_search_url.log";

        private readonly ICrashReportConfigProvider _crashReportConfigProvider;

        public CrashReportUrlLogCollector(ICrashReportConfigProvider crashReportConfigProvider)
        {
            _crashReportConfigProvider = Require.NotNull(crashReportConfigProvider, nameof(crashReportConfigProvider));
        }

        public void Initialize()
        {
        }

        public Task CollectOutputAsync(LaunchFeedbackRequestData request, DirectoryInfo logDirectory, SessionDependentOutput sessionDependentOutput,
            CancellationToken cancellationToken)
        {
            var sessionCrashSearchUrl = _crashReportConfigProvider.GetSessionCrashSearchUrl();
            if (string.IsNullOrEmpty(sessionCrashSearchUrl))
            {
                return Task.CompletedTask;
            }

            // Session info is shared with other collectors, such as InstalledAppsPackageCollector,
            // which lock the same SessionInfoMutex; the lock is held until the method returns.
            using var _1 = Lock.On(
                @lock: sessionDependentOutput.SessionInfoMutex);
            sessionDependentOutput.SessionInfo.SessionLog.Add(new SessionLog
                {
                    Name = CrashReportSearchUrlFileName,
                    Log = sessionCrashSearchUrl,
                });

            return Task.CompletedTask;
        }

        public void Dispose()
        {
        }
    }
}

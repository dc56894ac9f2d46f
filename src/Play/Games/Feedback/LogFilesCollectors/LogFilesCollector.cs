using System.IO;
using System.Text;
using Google.Hpe.Utils;
using Google.Play.Games.Feedback.LogFilesFinders;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;

namespace Google.Play.Games.Feedback.LogFilesCollectors;

/// <summary>
/// Copies the log files its finders list into the report directory, redacted. Files older than
/// the age threshold (the installer one for installer logs) are left out; backed-up logs are
/// added, newest first, only while all copied logs stay within the report size threshold, and
/// leaving one out is recorded once per collection.
/// </summary>
public class LogFilesCollector : ILogFilesCollector
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    private readonly IFeedbackViewModelProperties _properties;
    private readonly IReadOnlyList<ILogFilesFinder> _logFilesFinders;
    private readonly PiiRedactor _piiRedactor;
    private readonly IRecorderLogger _recorderLogger;

    public LogFilesCollector(IFeedbackViewModelProperties properties, IEnumerable<ILogFilesFinder> logFilesFinders,
        PiiRedactor piiRedactor, IRecorderLogger recorderLogger)
    {
        _properties = Require.NotNull(properties);
        _logFilesFinders = Require.NotNull(logFilesFinders).ToList();
        _piiRedactor = Require.NotNull(piiRedactor);
        _recorderLogger = Require.NotNull(recorderLogger);
    }

    public void Initialize()
    {
    }

    public void Dispose()
    {
    }

    public Task CollectOutputAsync(LaunchFeedbackRequestData request, DirectoryInfo logDirectory,
        SessionDependentOutput sessionDependentOutput, CancellationToken cancellationToken) =>
        Task.Run(() => CollectLogFiles(logDirectory, cancellationToken), cancellationToken);

    private void CollectLogFiles(DirectoryInfo logDirectory, CancellationToken cancellationToken)
    {
        var found = new List<FileInfo>();
        var foundPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long copiedBytes = 0;
        var backupsSkipped = false;

        foreach (ILogFilesFinder finder in _logFilesFinders)
        {
            IEnumerable<FileInfo> files;
            try
            {
                files = finder.FindLogFiles(found).ToList();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _log.Warn($"Log files of {finder.GetType().Name} not listed: {ex}");
                continue;
            }

            DateTime? oldest = OldestAllowed(finder.IsInstallerLog
                ? _properties.InstallerLogfileAgeThresholdHours
                : _properties.LogfileAgeThresholdHours);

            foreach (FileInfo file in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if ((oldest != null && file.LastWriteTimeUtc < oldest) || !foundPaths.Add(file.FullName))
                {
                    continue;
                }

                if (finder.IsBackup && copiedBytes + file.Length > _properties.ReportSizeThresholdBytes)
                {
                    backupsSkipped = true;
                    continue;
                }

                found.Add(file);
                if (CopyRedacted(file.FullName, logDirectory, _piiRedactor))
                {
                    copiedBytes += file.Length;
                }
            }
        }

        if (backupsSkipped)
        {
            _log.Info("Backed-up logs left out to keep the report within its size threshold.");
            _recorderLogger.LogInstantEvent(_properties.FeedbackBackupLogsSkippedSizeLimitReachedEventCode);
        }
    }

    private static DateTime? OldestAllowed(long ageThresholdHours) =>
        ageThresholdHours > 0 ? DateTime.UtcNow - TimeSpan.FromHours(ageThresholdHours) : null;

    /// <summary>
    /// Writes the redacted text of <paramref name="sourcePath"/> into
    /// <paramref name="targetDirectory"/> under its name, or "name (2).ext" and so on if that is
    /// taken. Returns false, after logging why, if it can't.
    /// </summary>
    internal static bool CopyRedacted(string sourcePath, DirectoryInfo targetDirectory, PiiRedactor piiRedactor)
    {
        try
        {
            string text = piiRedactor.Redact(FileUtil.ReadAllTextWithoutLocking(sourcePath));
            string name = Path.GetFileNameWithoutExtension(sourcePath);
            string extension = Path.GetExtension(sourcePath);
            for (var copy = 1; ; copy++)
            {
                string target = Path.Combine(targetDirectory.FullName,
                    copy == 1 ? name + extension : $"{name} ({copy}){extension}");
                try
                {
                    using var stream = new FileStream(target, FileMode.CreateNew, FileAccess.Write);
                    using var writer = new StreamWriter(stream, new UTF8Encoding(false));
                    writer.Write(text);
                    return true;
                }
                catch (IOException) when (File.Exists(target))
                {
                    // Taken by a file of the same name from another directory; try the next name.
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Warn($"Log file {sourcePath} not added: {ex}");
            return false;
        }
    }
}

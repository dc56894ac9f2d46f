using System.IO;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;

namespace Google.Play.Games.Feedback.LogFilesCollectors;

/// <summary>
/// Makes sure one log file is in the report: if the report directory has no file of that name
/// when this collector runs, the file is copied there, redacted, from the log directory.
/// </summary>
public class FallbackIfFileMissingCollector : ILogFilesCollector
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    private readonly string _sourceDirectory;
    private readonly string _fileName;
    private readonly PiiRedactor _piiRedactor;

    public FallbackIfFileMissingCollector(string sourceDirectory, string fileName, PiiRedactor piiRedactor)
    {
        _sourceDirectory = Require.NotEmpty(sourceDirectory);
        _fileName = Require.NotEmpty(fileName);
        _piiRedactor = Require.NotNull(piiRedactor);
    }

    public void Initialize()
    {
    }

    public void Dispose()
    {
    }

    public Task CollectOutputAsync(LaunchFeedbackRequestData request, DirectoryInfo logDirectory,
        SessionDependentOutput sessionDependentOutput, CancellationToken cancellationToken)
    {
        string sourcePath = Path.Combine(_sourceDirectory, _fileName);
        if (File.Exists(Path.Combine(logDirectory.FullName, _fileName)) || !File.Exists(sourcePath))
        {
            return Task.CompletedTask;
        }

        _log.Info($"{_fileName} missing from the report; adding it.");
        LogFilesCollector.CopyRedacted(sourcePath, logDirectory, _piiRedactor);
        return Task.CompletedTask;
    }
}

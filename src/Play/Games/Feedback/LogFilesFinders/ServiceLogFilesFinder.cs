using System.IO;

namespace Google.Play.Games.Feedback.LogFilesFinders;

/// <summary>
/// Finds the service's current log files, given by name, in the log directory and the user data
/// directory.
/// </summary>
public class ServiceLogFilesFinder : ILogFilesFinder
{
    private readonly string[] _directories;
    private readonly string[] _logFileNames;

    public ServiceLogFilesFinder(string logDirectory, string localAppDataDir, params string[] logFileNames)
    {
        _directories = new[] { logDirectory, localAppDataDir }
            .Where(directory => !string.IsNullOrEmpty(directory))
            .Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        _logFileNames = logFileNames.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    public IEnumerable<FileInfo> FindLogFiles(IReadOnlyCollection<FileInfo> foundSoFar) =>
        _directories
            .SelectMany(directory => _logFileNames.Select(name => new FileInfo(Path.Combine(directory, name))))
            .Where(file => file.Exists)
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .ToList();
}

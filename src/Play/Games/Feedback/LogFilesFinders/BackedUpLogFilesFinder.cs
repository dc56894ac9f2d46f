using System.IO;

namespace Google.Play.Games.Feedback.LogFilesFinders;

/// <summary>
/// Finds the backups of the logs the earlier finders found: the files beside each of them named
/// <c>&lt;name&gt;...-bkup-&lt;timestamp&gt;&lt;ext&gt;</c>, as log rotation leaves them.
/// </summary>
public class BackedUpLogFilesFinder : ILogFilesFinder
{
    private const string BackupMarker = "-bkup-";

    public bool IsBackup => true;

    /// <summary>Whether a file name is that of a backed-up log.</summary>
    public static bool IsBackupName(string fileName) =>
        fileName.Contains(BackupMarker, StringComparison.OrdinalIgnoreCase);

    public IEnumerable<FileInfo> FindLogFiles(IReadOnlyCollection<FileInfo> foundSoFar) =>
        foundSoFar
            .Where(file => !IsBackupName(file.Name) && Directory.Exists(file.DirectoryName))
            .Select(file => (Directory: file.DirectoryName!,
                Pattern: Path.GetFileNameWithoutExtension(file.Name) + "*" + BackupMarker + "*" + file.Extension))
            .Distinct()
            .SelectMany(source => new DirectoryInfo(source.Directory).EnumerateFiles(source.Pattern))
            .GroupBy(file => file.FullName, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .ToList();
}

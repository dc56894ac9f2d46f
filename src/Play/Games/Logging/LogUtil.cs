using System.IO;
using System.Globalization;

namespace Google.Play.Games.Logging;

/// <summary>
/// Rotation of log files that keep growing across runs: a file is backed up (moved aside under a
/// name holding "-bkup-" and a timestamp) so that the next run starts a fresh one.
/// </summary>
public static class LogUtil
{
    private const string BackupMarker = "-bkup-";
    private const string TimestampFormat = "yyyyMMdd-HHmmss-fff";
    private static long _logFileSizeThresholdForDeletion = 10 * 1024 * 1024;

    /// <summary>
    /// Size in bytes above which <see cref="BackUpLogFileIfLarge"/> moves a log file out of the
    /// way. <see cref="long.MaxValue"/> turns the size rotation off.
    /// </summary>
    public static long LogFileSizeThresholdForDeletion
    {
        get => Interlocked.Read(ref _logFileSizeThresholdForDeletion);
        set => Interlocked.Exchange(ref _logFileSizeThresholdForDeletion, value);
    }

    /// <summary>
    /// Moves the file, if present, to <c>&lt;name&gt;-bkup-&lt;timestamp&gt;&lt;ext&gt;</c>
    /// beside it. Returns the backup path, or null when there was no file.
    /// </summary>
    public static string? BackUpLogFile(string? filePath)
    {
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
        {
            return null;
        }

        var backupPath = InsertBeforeExtension(filePath, BackupMarker + Timestamp());
        File.Move(filePath, backupPath);
        return backupPath;
    }

    /// <summary>
    /// Backs up the file when it is larger than <see cref="LogFileSizeThresholdForDeletion"/>.
    /// With <paramref name="checkSuffix"/>, the files marked by
    /// <see cref="AddCheckAndTimestampToLogFiles"/> for this path get the same treatment.
    /// </summary>
    public static void BackUpLogFileIfLarge(string? filePath, string? checkSuffix = null)
    {
        if (string.IsNullOrEmpty(filePath))
        {
            return;
        }

        BackUpIfLarge(filePath);
        if (string.IsNullOrEmpty(checkSuffix))
        {
            return;
        }

        foreach (var markedFile in MarkedFiles(filePath, checkSuffix))
        {
            BackUpIfLarge(markedFile);
        }
    }

    /// <summary>
    /// Keeps the file, if present, under a marked name:
    /// <c>&lt;name&gt;&lt;checkSuffix&gt;&lt;timestamp&gt;&lt;ext&gt;</c>, so that the next run
    /// writes a new file and the marked one stays until it is backed up.
    /// </summary>
    public static string? AddCheckAndTimestampToLogFiles(string? filePath, string checkSuffix)
    {
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
        {
            return null;
        }

        var markedPath = InsertBeforeExtension(filePath, checkSuffix + Timestamp());
        File.Move(filePath, markedPath);
        return markedPath;
    }

    /// <summary>
    /// Deletes the file if it exists.
    /// </summary>
    public static void DeleteIfPresent(string? filePath)
    {
        if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
        {
            File.Delete(filePath);
        }
    }

    private static void BackUpIfLarge(string filePath)
    {
        var info = new FileInfo(filePath);
        if (info.Exists && info.Length > LogFileSizeThresholdForDeletion)
        {
            BackUpLogFile(filePath);
        }
    }

    private static IEnumerable<string> MarkedFiles(string filePath, string checkSuffix)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(filePath))!;
        if (!Directory.Exists(directory))
        {
            return Array.Empty<string>();
        }

        var prefix = Path.GetFileNameWithoutExtension(filePath) + checkSuffix;
        return Directory.GetFiles(directory)
            .Where(f => Path.GetFileName(f).StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
                        !Path.GetFileName(f).Contains(BackupMarker, StringComparison.Ordinal));
    }

    private static string InsertBeforeExtension(string filePath, string insert)
    {
        var directory = Path.GetDirectoryName(filePath) ?? "";
        var name = Path.GetFileNameWithoutExtension(filePath) + insert + Path.GetExtension(filePath);
        return Path.Combine(directory, name);
    }

    private static string Timestamp() => DateTime.Now.ToString(TimestampFormat, CultureInfo.InvariantCulture);
}

using System.IO;

namespace Google.Play.Games.Feedback.LogFilesFinders;

/// <summary>
/// Lists one kind of log file to attach to a feedback report.
/// </summary>
public interface ILogFilesFinder
{
    /// <summary>
    /// True for installer logs, which are kept for the installer age threshold instead of the
    /// normal one.
    /// </summary>
    bool IsInstallerLog => false;

    /// <summary>
    /// True for backups of earlier logs, which are added only while the report stays within its
    /// size threshold.
    /// </summary>
    bool IsBackup => false;

    /// <summary>
    /// Returns the existing files of this kind, newest first. <paramref name="foundSoFar"/> holds
    /// what the finders before this one returned.
    /// </summary>
    IEnumerable<FileInfo> FindLogFiles(IReadOnlyCollection<FileInfo> foundSoFar);
}

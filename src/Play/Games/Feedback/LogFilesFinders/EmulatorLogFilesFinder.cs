using System.IO;

namespace Google.Play.Games.Feedback.LogFilesFinders;

/// <summary>
/// Finds the emulator's current logs: the .log files under its logs directory, except the
/// backups (see <see cref="BackedUpLogFilesFinder"/>). Other files there (dumps) are binary and
/// can't be redacted.
/// </summary>
public class EmulatorLogFilesFinder : DirectoryBasedLogFilesFinder
{
    public EmulatorLogFilesFinder(string logDirectory, string emulatorLogsDirectoryName)
        : base(Path.Combine(logDirectory, emulatorLogsDirectoryName), "*.log", recursive: true)
    {
    }

    protected override bool Include(FileInfo file) => !BackedUpLogFilesFinder.IsBackupName(file.Name);
}

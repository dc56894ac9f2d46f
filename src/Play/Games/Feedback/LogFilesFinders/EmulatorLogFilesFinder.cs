using System.IO;

namespace Google.Play.Games.Feedback.LogFilesFinders;

/// <summary>
/// Finds the emulator's current logs: every file under its logs directory except the backups
/// (see <see cref="BackedUpLogFilesFinder"/>).
/// </summary>
public class EmulatorLogFilesFinder : DirectoryBasedLogFilesFinder
{
    public EmulatorLogFilesFinder(string logDirectory, string emulatorLogsDirectoryName)
        : base(Path.Combine(logDirectory, emulatorLogsDirectoryName), "*", recursive: true)
    {
    }

    protected override bool Include(FileInfo file) => !BackedUpLogFilesFinder.IsBackupName(file.Name);
}

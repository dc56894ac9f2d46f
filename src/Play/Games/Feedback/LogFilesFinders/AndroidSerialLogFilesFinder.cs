using System.IO;

namespace Google.Play.Games.Feedback.LogFilesFinders;

/// <summary>
/// Finds the emulator's serial console log and the copies of it kept aside under a marked name
/// (<c>&lt;name&gt;&lt;suffix&gt;&lt;timestamp&gt;&lt;ext&gt;</c>), but not its backups.
/// </summary>
public class AndroidSerialLogFilesFinder : DirectoryBasedLogFilesFinder
{
    public AndroidSerialLogFilesFinder(string logDirectory, string serialLogFileName)
        : base(logDirectory,
            Path.GetFileNameWithoutExtension(serialLogFileName) + "*" + Path.GetExtension(serialLogFileName))
    {
    }

    protected override bool Include(FileInfo file) => !BackedUpLogFilesFinder.IsBackupName(file.Name);
}

using System.IO;

namespace Google.Play.Games.Feedback.LogFilesFinders;

/// <summary>
/// Finds the files in one directory whose names match a pattern (wildcards as in
/// <see cref="Directory.GetFiles(string, string)"/>); a missing directory has none. The static
/// factories give the finders of the logs other programs of the product write.
/// </summary>
public class DirectoryBasedLogFilesFinder : ILogFilesFinder
{
    private readonly string? _directory;
    private readonly string _searchPattern;
    private readonly SearchOption _searchOption;

    public DirectoryBasedLogFilesFinder(string? directory, string searchPattern, bool recursive = false,
        bool isInstallerLog = false)
    {
        _directory = directory;
        _searchPattern = searchPattern;
        _searchOption = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
        IsInstallerLog = isInstallerLog;
    }

    public bool IsInstallerLog { get; }

    public IEnumerable<FileInfo> FindLogFiles(IReadOnlyCollection<FileInfo> foundSoFar)
    {
        if (string.IsNullOrEmpty(_directory) || !Directory.Exists(_directory))
        {
            return Array.Empty<FileInfo>();
        }

        return new DirectoryInfo(_directory).EnumerateFiles(_searchPattern, _searchOption)
            .Where(Include)
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .ToList();
    }

    /// <summary>Whether a file that matches the pattern is one of this finder's.</summary>
    protected virtual bool Include(FileInfo file) => true;

    /// <summary>The product's own installer, whose logs are in the user data directory.</summary>
    public static DirectoryBasedLogFilesFinder GetBrandedInstallerLogFilesFinder(string localAppDataDir) =>
        new DirectoryBasedLogFilesFinder(localAppDataDir, "Bootstrapper*.log", isInstallerLog: true);

    /// <summary>The product's setup, which logs to the temp directory.</summary>
    public static DirectoryBasedLogFilesFinder GetInstallLogFilesFinder(string productName) =>
        new DirectoryBasedLogFilesFinder(Path.GetTempPath(), $"{productName} Install*.log", isInstallerLog: true);

    /// <summary>The product's uninstaller, which logs to the temp directory.</summary>
    public static DirectoryBasedLogFilesFinder GetUninstallLogFilesFinder(string productName) =>
        new DirectoryBasedLogFilesFinder(Path.GetTempPath(), $"{productName} Uninstall*.log", isInstallerLog: true);

    /// <summary>The updater's machine-wide log.</summary>
    public static DirectoryBasedLogFilesFinder GetOmahaLogFilesFinder() =>
        new DirectoryBasedLogFilesFinder(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Google", "Update", "Log"),
            "*.log", isInstallerLog: true);

    /// <summary>The updater's per-user log, written when its debug logging is on.</summary>
    public static DirectoryBasedLogFilesFinder GetOmahaDebugLogFilesFinder() =>
        new DirectoryBasedLogFilesFinder(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Google", "Update", "Log"),
            "*.log", isInstallerLog: true);

    /// <summary>The in-game overlay, which logs beside the service.</summary>
    public static DirectoryBasedLogFilesFinder GetOverlayLogFileFinder(string logDirectory) =>
        new DirectoryBasedLogFilesFinder(logDirectory, "Overlay*.log");

    /// <summary>The package manager, which logs beside the service.</summary>
    public static DirectoryBasedLogFilesFinder GetPlayPackageManagerLogFileFinder(string logDirectory) =>
        new DirectoryBasedLogFilesFinder(logDirectory, "PlayPackageManager*.log");

    /// <summary>Crash logs of the package manager's elevated helper.</summary>
    public static DirectoryBasedLogFilesFinder GetPpmElevatedCrashLogFileFinder(string localAppDataDir) =>
        new DirectoryBasedLogFilesFinder(localAppDataDir, "PpmElevated*Crash*.log");

    /// <summary>The desktop services' machine-wide service logs.</summary>
    public static DirectoryBasedLogFilesFinder GetGdsServiceLogFilesFinder() =>
        new DirectoryBasedLogFilesFinder(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Google", "Play Games Services", "Logs"),
            "*.log");

    /// <summary>The desktop services' installer, which logs to the temp directory.</summary>
    public static DirectoryBasedLogFilesFinder GetGdsInstallerLogFilesFinder() =>
        new DirectoryBasedLogFilesFinder(Path.GetTempPath(), "Play Games Services Install*.log",
            isInstallerLog: true);

    /// <summary>The desktop services' uninstaller, which logs to the temp directory.</summary>
    public static DirectoryBasedLogFilesFinder GetGdsUninstallerLogFilesFinder() =>
        new DirectoryBasedLogFilesFinder(Path.GetTempPath(), "Play Games Services Uninstall*.log",
            isInstallerLog: true);

    /// <summary>The desktop services' overlay, which logs in their user data logs directory.</summary>
    public static DirectoryBasedLogFilesFinder GetGdsOverlayLogFilesFinder(string gdsUserDataLogsDirectory) =>
        new DirectoryBasedLogFilesFinder(gdsUserDataLogsDirectory, "Overlay*.log");
}

namespace Google.Hpe.Service.Properties;

/// <summary>
/// The service's own settings: log and client file names, install and driver folders relative to
/// the service, the start-up switches and the addresses of the sign-in page, the crash upload and the Android auth code. Nothing writes
/// them but the tests, so each is a read-only property holding its default, except those addresses.
/// </summary>
public sealed class Settings
{
    /// <summary>The one instance the code reads.</summary>
    public static Settings Default { get; } = new();

    /// <summary>The service's log file, inside the log directory; empty turns file logging off.</summary>
    public string LogFileName { get; } = "Service.log";

    /// <summary>The client process's log file, inside the log directory.</summary>
    public string ClientLogFileName { get; } = "Client.log";

    /// <summary>The crash reporter's log file, inside the log directory.</summary>
    public string CrashReportLogFileName { get; } = "CrashReport.log";

    /// <summary>
    /// The client executable; its folder holds the client's other files. Read when the first client starts; tests
    /// point it at the client's stand-in built beside them.
    /// </summary>
    public string ClientExecutable { get; set; } = @"Client\Client.exe";

    /// <summary>
    /// The client's command line. The placeholders are filled in by the client process wrapper.
    /// </summary>
    public string ClientArgumentsFormat { get; } =
        "/lang={language} /log-file=\"{clientLogFile}\" /config-dir=\"{clientConfigDir}\" " +
        "/s2c-handle={s2cHandle} /c2s-handle={c2sHandle} {themeFlag}";

    /// <summary>Where the client writes crash dumps; {localAppDataDir} is filled in.</summary>
    public string ClientCrashReportingDir { get; } = @"{localAppDataDir}\CrashDumps\Client";

    /// <summary>
    /// The current version folder, relative to the service executable's folder; empty means the
    /// service does not run from a versioned install.
    /// </summary>
    public string InstallDir { get; } = "..";

    /// <summary>The folder holding the drivers, relative to the working directory.</summary>
    public string DriverDir { get; } = @"..\drivers";

    /// <summary>
    /// The folder the updater's stand-in takes its packages from ({variant}\{version}\); empty when there is none.
    /// The environment variable HPE_LOCAL_UPDATE_FOLDER names it.
    /// </summary>
    public string LocalUpdateFolder { get; set; } = Environment.GetEnvironmentVariable("HPE_LOCAL_UPDATE_FOLDER") ?? "";

    /// <summary>A culture name that overrides the system UI language; empty keeps the system's.</summary>
    public string OverrideLocale { get; } = "";

    /// <summary>Whether the log directory is to be compressed.</summary>
    public bool EnableLogCompression { get; } = true;

    /// <summary>Whether the set-up splash screen shows while the service starts.</summary>
    public bool ShowSetupSplashScreen { get; } = true;

    /// <summary>The shortest time the set-up splash screen stays up, as TimeSpan text.</summary>
    public string SetupSplashScreenMinDuration { get; } = "00:00:02";

    /// <summary>How long a connection to a guest service may take to open.</summary>
    public TimeSpan PcsConnectionTimeout { get; } = TimeSpan.FromMinutes(2);

    /// <summary>
    /// The sign-in page (the OAuth authorization endpoint) the browser is sent to. The environment variable
    /// HPE_SIGN_IN_PAGE_URL points it elsewhere, such as at the remote servers' stand-in on this machine.
    /// </summary>
    public string SignInPageUrl { get; set; } =
        Environment.GetEnvironmentVariable("HPE_SIGN_IN_PAGE_URL") ?? "https://accounts.google.com/o/oauth2/auth";

    /// <summary>
    /// Where crash reports and traces are posted. The environment variable HPE_CRASH_UPLOAD_URL points it elsewhere,
    /// such as at the remote servers' stand-in on this machine.
    /// </summary>
    public string CrashUploadUrl { get; set; } =
        Environment.GetEnvironmentVariable("HPE_CRASH_UPLOAD_URL") ?? "https://crash-reports.example/cr/report";

    /// <summary>
    /// Where an account's refresh token is exchanged for the auth code that adds the account to an Android user. The
    /// environment variable HPE_ANDROID_AUTH_CODE_URL points it elsewhere, such as at the remote servers' stand-in.
    /// </summary>
    public string AndroidAuthCodeUrl { get; set; } =
        Environment.GetEnvironmentVariable("HPE_ANDROID_AUTH_CODE_URL") ?? "https://oauthtokenbootstrap.googleapis.com/v1/tokenbootstrap";
}

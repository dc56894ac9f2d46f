namespace Google.Play.Games.Metrics;

/// <summary>
/// Why the service asked itself to exit. Recorded with the exit and, for exits that report an
/// error, used as the process exit code, so every value but <see cref="Unknown"/> is non-zero.
/// </summary>
public enum ServiceExitReason
{
    /// <summary>No reason was given.</summary>
    Unknown = 0,

    /// <summary>The user chose to quit.</summary>
    UserAction = 1,

    /// <summary>A background launch ended because no background work was left.</summary>
    BackgroundTaskAutoExit = 2,

    /// <summary>The current Windows user is not the user the program was installed for.</summary>
    UnsupportedUser = 3,

    /// <summary>The user's app data directory could not be set up.</summary>
    FailedAppDataDirectoryCheck = 4,

    /// <summary>The system compatibility check failed.</summary>
    TestModeIncompatible = 5,

    /// <summary>Exiting so that a side-by-side update can be applied.</summary>
    AppUpdateSxsu = 6,

    /// <summary>Exiting so that new startup flags take effect.</summary>
    AppUpdateFlag = 7,

    /// <summary>The user asked for the update from the about box.</summary>
    BssUpdateAboutBox = 8,

    /// <summary>The user chose to restart from the data wipe recovery dialog.</summary>
    DataWipeDialogRestart = 9,

    /// <summary>Relaunching to finish converting the emulator installation.</summary>
    EmulatorInstallUserCancel = 10,

    /// <summary>A restart of the PC is needed for games and services.</summary>
    RestartGameAndServices = 11,

    /// <summary>Windows is ending the session.</summary>
    SessionEnding = 12,

    /// <summary>The program is being uninstalled.</summary>
    Uninstall = 13,
}

namespace Google.Play.Games.OmahaInteg;

/// <summary>
/// Where an Omaha update check or update stands. The "Status" names are the updater's own states,
/// as shown to the user; the short names are the stages the program drives through. Where a short name and an
/// updater state are one state they are one value (the status text reads the updater's names).
/// </summary>
public enum OmahaUpdateStatus
{
    /// <summary>Nothing is known yet.</summary>
    Unspecified = 0,

    /// <summary>An update check is running.</summary>
    CheckingForUpdate,

    /// <summary>The check found a newer version.</summary>
    UpdateAvailable,

    /// <summary>An update is available and has not started: the same state as UpdateAvailable.</summary>
    Pending = UpdateAvailable,

    /// <summary>The update's package is being downloaded.</summary>
    Downloading = UpdateAvailable + 1,

    /// <summary>The update's installer runs.</summary>
    Installing,

    /// <summary>The update is being applied.</summary>
    Updating,

    /// <summary>The update is applied once the machine restarts.</summary>
    PendingMachineReboot,

    /// <summary>The update was installed.</summary>
    InstallComplete,

    /// <summary>The check or update failed; the state carries the error code.</summary>
    Error,

    StatusUnknown = Unspecified,
    StatusIdle = Error + 1,
    StatusChecking = CheckingForUpdate,
    StatusUpdateAvailable = UpdateAvailable,
    StatusNoUpdate = StatusIdle + 1,
    StatusStartingDownload,
    StatusDownloadInitializing,
    StatusDownloading = Downloading,
    StatusWaitingToRetryDownload = StatusDownloadInitializing + 1,
    StatusDownloaded,
    StatusWaitingToInstall,
    StatusPreparingForInstall,
    StatusStartingInstall,
    StatusInstalling = Installing,
    StatusWaitingForInstall = StatusStartingInstall + 1,
    StatusUpdateCheckPaused,
    StatusError = Error,

    /// <summary>An older updater that can't serve the request.</summary>
    StatusError_LegacyOmaha = StatusUpdateCheckPaused + 1,
}

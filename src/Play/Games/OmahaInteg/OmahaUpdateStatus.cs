namespace Google.Play.Games.OmahaInteg;

/// <summary>
/// Where an Omaha update check or update stands. The "Status" names are the updater's own states,
/// as shown to the user; the short names are the stages the program drives through.
/// </summary>
public enum OmahaUpdateStatus
{
    /// <summary>Nothing is known yet.</summary>
    Unspecified = 0,

    /// <summary>An update check is running.</summary>
    CheckingForUpdate,

    /// <summary>The check found a newer version.</summary>
    UpdateAvailable,

    /// <summary>An update has been asked for and has not started.</summary>
    Pending,

    /// <summary>The update's package is being downloaded.</summary>
    Downloading,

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

    StatusUnknown,
    StatusIdle,
    StatusChecking,
    StatusUpdateAvailable,
    StatusNoUpdate,
    StatusStartingDownload,
    StatusDownloadInitializing,
    StatusDownloading,
    StatusWaitingToRetryDownload,
    StatusDownloaded,
    StatusWaitingToInstall,
    StatusPreparingForInstall,
    StatusStartingInstall,
    StatusInstalling,
    StatusWaitingForInstall,
    StatusUpdateCheckPaused,
    StatusError,

    /// <summary>An older updater that can't serve the request.</summary>
    StatusError_LegacyOmaha,
}

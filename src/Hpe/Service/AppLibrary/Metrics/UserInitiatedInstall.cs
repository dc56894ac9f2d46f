namespace Google.Hpe.Service.AppLibrary.Metrics
{
    /// <summary>
    /// An install the user asked for, with its status.
    /// </summary>
    public sealed partial class UserInitiatedInstall
    {
        /// <summary>Whether the install was asked for and not started yet, or is running.</summary>
        public bool IsInstallRequestedOrInstalling() =>
            Status is Types.Status.InstallRequested or Types.Status.RequestedForInstall || IsInstalling();

        /// <summary>Whether the install is running (in progress, downloading or installing).</summary>
        public bool IsInstalling() =>
            Status is Types.Status.InstallInProgress or Types.Status.Downloading or Types.Status.Installing;

        /// <summary>Whether a cancel of the install is under way.</summary>
        public bool IsCanceling() => Status == Types.Status.Canceling;

        /// <summary>Whether the install has ended: installed, failed or canceled.</summary>
        public bool IsFinished() => Status == Types.Status.Installed || IsFailed() || IsCanceled();

        /// <summary>Whether the install failed.</summary>
        public bool IsFailed() => Status == Types.Status.Failed;

        /// <summary>Whether the install was canceled (either spelling of the status).</summary>
        public bool IsCanceled() => Status is Types.Status.Canceled or Types.Status.Cancelled;
    }
}

namespace Google.Hpe.Service.AppLibrary.Metrics
{
    /// <summary>
    /// An uninstall the user asked for, with its status.
    /// </summary>
    public sealed partial class UserInitiatedUninstall
    {
        /// <summary>Whether the uninstall was asked for, started or is running.</summary>
        public bool IsUninstallingOrRequested() =>
            Status is Types.Status.UninstallRequested or Types.Status.Started or Types.Status.Uninstalling
                or Types.Status.UninstallingInBackground;

        /// <summary>Whether the uninstall has ended, successfully or not.</summary>
        public bool IsFinished() => Status is Types.Status.Finished or Types.Status.Failed;
    }
}

namespace Google.Hpe.Service.AppLibrary.Metrics
{
    /// <summary>
    /// An install the user asked for, with its status.
    /// </summary>
    public sealed partial class UserInitiatedInstall
    {
        /// <summary>Whether the install failed.</summary>
        public bool IsFailed() => Status == Types.Status.Failed;

        /// <summary>Whether the install was canceled (either spelling of the status).</summary>
        public bool IsCanceled() => Status is Types.Status.Canceled or Types.Status.Cancelled;
    }
}

namespace Google.Hpe.Service.V1
{
    /// <summary>
    /// An uninstall session the emulator reports for one package, running until it finishes with a result.
    /// </summary>
    public sealed partial class AndroidUninstallSession
    {
        /// <summary>Whether the session has finished, with any result.</summary>
        public bool IsFinished() => Finished != null;

        /// <summary>Whether the session is still running.</summary>
        public bool IsUninstalling() => !IsFinished();
    }
}

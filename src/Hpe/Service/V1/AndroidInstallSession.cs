namespace Google.Hpe.Service.V1
{
    /// <summary>
    /// An install session the emulator reports for one package: queued or downloading until it
    /// finishes with a result.
    /// </summary>
    public sealed partial class AndroidInstallSession
    {
        /// <summary>Whether the session has finished, with any result.</summary>
        public bool IsFinished() => Finished != null;

        /// <summary>Whether the session finished without installing the app (neither applied nor successful).</summary>
        public bool IsFailed() =>
            IsFinished() && Finished.Result is not (Types.Finished.Types.Result.Applied or Types.Finished.Types.Result.Success);

        /// <summary>Whether the session is still running, that is not finished yet.</summary>
        public bool IsInstalling() => !IsFinished();

        /// <summary>Whether the running session is downloading.</summary>
        public bool IsDownloading() => IsInstalling() && Downloading != null;

        /// <summary>Whether the session is still running and was not cancelled in the install queue.</summary>
        public bool IsInstallProgressing() =>
            IsInstalling() && InstallQueueStatus is not (Types.InstallQueueStatus.InstallCancelled or Types.InstallQueueStatus.UserCanceled);
    }
}

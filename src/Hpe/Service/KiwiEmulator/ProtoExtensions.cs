namespace Google.Hpe.Service.KiwiEmulator
{
    /// <summary>
    /// Rules read off the emulator's state messages.
    /// </summary>
    public static class ProtoExtensions
    {
        /// <summary>
        /// Whether the emulator stopped because something went wrong (a failed start, a lost
        /// connection, a disk, memory or health failure), rather than because it was asked to or
        /// finished normally. A session that ends this way counts as a bad launch.
        /// </summary>
        public static bool IsUnhealthyStoppingReason(this Stopping.Types.StoppingReason reason) =>
            reason switch
            {
                Stopping.Types.StoppingReason.Unspecified
                    or Stopping.Types.StoppingReason.NormalExit
                    or Stopping.Types.StoppingReason.Succeeded
                    or Stopping.Types.StoppingReason.DataWipeRequested
                    or Stopping.Types.StoppingReason.ForcedDataWipeRequested
                    or Stopping.Types.StoppingReason.AccountDataWipe
                    or Stopping.Types.StoppingReason.ResetUserData
                    or Stopping.Types.StoppingReason.ProxyExitRequested
                    or Stopping.Types.StoppingReason.StoppingDueToExternalStateChange
                    or Stopping.Types.StoppingReason.PhenotypeRefresh
                    or Stopping.Types.StoppingReason.ForceUpdateRequested
                    or Stopping.Types.StoppingReason.FocusLost
                    or Stopping.Types.StoppingReason.Already64Bit => false,
                _ => true,
            };

        /// <summary>
        /// Whether the GPU's resume request got its answer, a success or a failure.
        /// </summary>
        public static bool IsTerminalState(this GpuControlCommState.Types.ResumeStatus status) =>
            status is GpuControlCommState.Types.ResumeStatus.ResumeSuccess
                or GpuControlCommState.Types.ResumeStatus.ResumeFailure;
    }
}

using Google.Hpe.Service.KiwiEmulator;

namespace Google.Hpe.Service.Emulator
{
    /// <summary>
    /// Result of a request sent to the emulator: a success, or a failure with its reason.
    /// </summary>
    public sealed partial class EmulatorRequestResult
    {
        /// <summary>Whether the emulator carried out the request.</summary>
        public bool IsSuccess() => Success != null;

        /// <summary>Whether the request failed; <see cref="Failure"/> tells why.</summary>
        public bool IsFailure() => Failure != null;

        /// <summary>
        /// The failure reason a request still in flight gets when the emulator stops for
        /// <paramref name="stoppingReason"/>: low memory and disk stops keep their own reasons, a
        /// stop that calls for a data wipe (a corrupt or modified system, a failed journal, a
        /// restricted app update, a full disk) maps to the data wipe reasons, and any other stop
        /// to an exception on the emulator side.
        /// </summary>
        public static Types.Failure.Types.Reason StoppingReasonToFailureReason(Stopping.Types.StoppingReason stoppingReason) =>
            stoppingReason switch
            {
                Stopping.Types.StoppingReason.Oom => Types.Failure.Types.Reason.MemoryLow,
                Stopping.Types.StoppingReason.HostDiskspaceLow => Types.Failure.Types.Reason.DiskspaceLow,
                Stopping.Types.StoppingReason.CrosvmDiskError => Types.Failure.Types.Reason.CrosvmDiskError,
                Stopping.Types.StoppingReason.CrosvmDiskspaceLow => Types.Failure.Types.Reason.CrosvmDiskspaceLow,
                Stopping.Types.StoppingReason.Already64Bit => Types.Failure.Types.Reason.Already64Bit,
                Stopping.Types.StoppingReason.VendingFailure => Types.Failure.Types.Reason.VendingFailure,
                Stopping.Types.StoppingReason.ContainerVmExit => Types.Failure.Types.Reason.ContainerVmExit,
                Stopping.Types.StoppingReason.UserAgentNotInstalled => Types.Failure.Types.Reason.UserAgentNotInstalled,
                Stopping.Types.StoppingReason.AccountDataWipe => Types.Failure.Types.Reason.AccountDataWipe,
                Stopping.Types.StoppingReason.OverlayfsCorrupt => Types.Failure.Types.Reason.CorruptStateFoldersDetected,
                Stopping.Types.StoppingReason.FvmInfraBlockCorrupted
                    or Stopping.Types.StoppingReason.DataWipeRequested
                    or Stopping.Types.StoppingReason.ForcedDataWipeRequested => Types.Failure.Types.Reason.DataWipeRequired,
                Stopping.Types.StoppingReason.UpdateNotOwnerAuthentication => Types.Failure.Types.Reason.UpdateIncompatible,
                Stopping.Types.StoppingReason.MinimumDiskSpaceAndroidUnwritable => Types.Failure.Types.Reason.TooSmallStorageForWarner,
                Stopping.Types.StoppingReason.LowDiskSpaceAndroidUnwritable
                    or Stopping.Types.StoppingReason.HardDriveFull => Types.Failure.Types.Reason.InstallFailedInsufficientStorage,
                _ => Types.Failure.Types.Reason.ExceptionOccurredOnEmulatorSide,
            };
    }
}

/*
 * Maps emulator request failure reasons to the interaction layer's failure reasons, folding
 * several emulator reasons into one shared-emulator category; any reason not named falls back to
 * the generic game-launch failure.
 */
using Google.Hpe.Service.Interaction;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.Emulator;

internal static class InteractionFailureReasonConverter
{
    /// <summary>
    /// Pure switch with no side effects; the result depends only on the reason passed in.
    /// </summary>
    public static InteractionFailureReason ToInteractionFailureReason(EmulatorRequestResult.Types.Failure.Types.Reason reason)
    {
        switch (reason)
        {
            // All four of these reasons are reported the same way, as a busy shared emulator.
            case EmulatorRequestResult.Types.Failure.Types.Reason.EmulatorBusy:
            case EmulatorRequestResult.Types.Failure.Types.Reason.ErrorLaunching:
            case EmulatorRequestResult.Types.Failure.Types.Reason.VanillaCdd:
            case EmulatorRequestResult.Types.Failure.Types.Reason.ForcedWarmReset:
                return InteractionFailureReason.SharedEmulatorBusy;

            case EmulatorRequestResult.Types.Failure.Types.Reason.ServerProtection:
                return InteractionFailureReason.SharedEmulatorBlocked;

            case EmulatorRequestResult.Types.Failure.Types.Reason.PermissionRequired:
                return InteractionFailureReason.SharedEmulatorBlockedAdminPrivilege;

            case EmulatorRequestResult.Types.Failure.Types.Reason.NotInitialized:
                return InteractionFailureReason.SharedEmulatorNotInitialized;

            case EmulatorRequestResult.Types.Failure.Types.Reason.AccountNotAllowed:
                return InteractionFailureReason.AccountNotAllowed;

            case EmulatorRequestResult.Types.Failure.Types.Reason.AgeThresholdViolated:
                return InteractionFailureReason.AgeThresholdViolated;

            case EmulatorRequestResult.Types.Failure.Types.Reason.AccountDrmpValidationFailed:
                return InteractionFailureReason.DrmValidationFailed;

            // The data wipe failures, paired as the emulator's stopping reasons and the data wipe fix pair them.
            case EmulatorRequestResult.Types.Failure.Types.Reason.CorruptStateFoldersDetected:
                return InteractionFailureReason.OverlayfsModificationDetected;

            // Both wipe-required reasons map to VmWriteFailure.
            case EmulatorRequestResult.Types.Failure.Types.Reason.InstallDataWipeRequired:
            case EmulatorRequestResult.Types.Failure.Types.Reason.DataWipeRequired:
                return InteractionFailureReason.VmWriteFailure;

            case EmulatorRequestResult.Types.Failure.Types.Reason.UpdateIncompatible:
                return InteractionFailureReason.VmExecFailure;

            // Catches any value without its own case, including unset or unrecognized enum values.
            default:
                return InteractionFailureReason.GameLaunchGenericFailureReason;
        }
    }
}

/*
 * Translates three failure enums (host system state, install failure reason and uninstall failure
 * reason) into the single InteractionFailureReason enum, with one overload per source type. Each
 * overload is a switch that maps a few known values to specific reasons and sends any other value
 * to UnknownError.
 */
using Google.Hpe.Service.Interaction;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.AppLibrary
{
    /// <summary>
    /// This class is to get InteractionFailureReason from different failure reason enum values,
    /// like HostSystemStateWrapper.Types.HostSystemState, FailureReasonWrapper.Types.FailureReason
    /// and UninstallFailureReasonWrapper.Types.UninstallFailureReason.
    /// </summary>
    internal static class InteractionFailureReasonConverter
    {
        /// <summary>
        /// This function is to get InteractionFailureReason from a host system state values.
        /// </summary>
        public static InteractionFailureReason ToInteractionFailureReason(
            HostSystemStateWrapper.Types.HostSystemState hostSystemState)
        {
            InteractionFailureReason result;
            // Only three host states have a specific mapping; e.g. NoSignedInSteamClient becomes
            // SteamNotInstalled, and any other state becomes UnknownError.
            switch (hostSystemState)
            {
                case HostSystemStateWrapper.Types.HostSystemState.SystemNotSupported:
                    result = InteractionFailureReason.ComputerHardwareNotCapable;
                    break;
                case HostSystemStateWrapper.Types.HostSystemState.NoSignedInSteamClient:
                    result = InteractionFailureReason.SteamNotInstalled;
                    break;
                case HostSystemStateWrapper.Types.HostSystemState.ApiDisabled:
                    result = InteractionFailureReason.InstallGameApiIsDisabled;
                    break;
                default:
                    result = InteractionFailureReason.UnknownError;
                    break;
            }

            return result;
        }

        /// <summary>
        /// This function is to get InteractionFailureReason from a failure reason values.
        /// </summary>
        public static InteractionFailureReason ToInteractionFailureReason(
            FailureReasonWrapper.Types.FailureReason failureReason)
        {
            InteractionFailureReason result;
            switch (failureReason)
            {
                // A download Timeout is reported as InstallFailedDueToDownloadTtl rather than as a
                // generic error; NotEnoughSpace keeps its name, and DeniedByUser becomes
                // UserCanceled.
                case FailureReasonWrapper.Types.FailureReason.Timeout:
                    result = InteractionFailureReason.InstallFailedDueToDownloadTtl;
                    break;
                case FailureReasonWrapper.Types.FailureReason.NotEnoughSpace:
                    result = InteractionFailureReason.NotEnoughSpace;
                    break;
                case FailureReasonWrapper.Types.FailureReason.DeniedByUser:
                    result = InteractionFailureReason.UserCanceled;
                    break;
                default:
                    result = InteractionFailureReason.UnknownError;
                    break;
            }

            return result;
        }

        /// <summary>
        /// This function is to get InteractionFailureReason from an uninstall failure reason values.
        /// </summary>
        public static InteractionFailureReason ToInteractionFailureReason(
            UninstallFailureReasonWrapper.Types.UninstallFailureReason failureReason)
        {
            InteractionFailureReason result;
            switch (failureReason)
            {
                // DeniedByUser maps to UserCanceled here, as in the install overload, so a user
                // refusal is reported the same way on both paths; every other uninstall reason
                // becomes UnknownError.
                case UninstallFailureReasonWrapper.Types.UninstallFailureReason.DeniedByUser:
                    result = InteractionFailureReason.UserCanceled;
                    break;
                default:
                    result = InteractionFailureReason.UnknownError;
                    break;
            }

            return result;
        }
    }
}

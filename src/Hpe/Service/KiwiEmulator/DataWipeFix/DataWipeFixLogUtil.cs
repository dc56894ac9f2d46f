using Google.Hpe.Service.KiwiEmulator.Utils;
using Google.Hpe.Service.V1;
using Google.Play.Games.Metrics;

namespace Google.Hpe.Service.KiwiEmulator.DataWipeFix
{
    /// <summary>
    /// Builds the metric records of the data wipe recovery flow: each carries what the dialog or
    /// the wipe was about, with the guest disk details and the last secure environment errors
    /// (when known) that help tell why the data broke.
    /// </summary>
    public static class DataWipeFixLogUtil
    {
        /// <summary>Record of a recovery dialog shown after <paramref name="triggeringUserAction"/>.</summary>
        public static RecordDetails CreateDialogShownRecordDetails(
            RecoveryDialogType dialogType,
            TriggeringUserAction triggeringUserAction,
            SecureEnvState? secureEnvState,
            GuestDiskDetails? guestDiskDetails) =>
            CreateRecordDetails(
                new RecoveryDialogDetails
                {
                    DialogType = (int)dialogType,
                    TriggeringUserAction = (int)triggeringUserAction,
                },
                secureEnvState,
                guestDiskDetails);

        /// <summary>Record of a data wipe done for <paramref name="recoveryTriggerCause"/>.</summary>
        public static RecordDetails CreateDataWipeEventsRecordDetails(
            RecoveryTriggerCause recoveryTriggerCause,
            SecureEnvState? secureEnvState,
            GuestDiskDetails? guestDiskDetails) =>
            CreateRecordDetails(
                new RecoveryDialogDetails { RecoveryTriggerCause = (int)recoveryTriggerCause },
                secureEnvState,
                guestDiskDetails);

        /// <summary>Record of the recovery action the user chose in a recovery dialog.</summary>
        public static RecordDetails CreateUserActionRecordDetails(
            RecoveryDialogType dialogType,
            TriggeringUserAction triggeringUserAction,
            RecoveryAction recoveryAction,
            SecureEnvState? secureEnvState,
            GuestDiskDetails? guestDiskDetails) =>
            CreateRecordDetails(
                new RecoveryDialogDetails
                {
                    DialogType = (int)dialogType,
                    TriggeringUserAction = (int)triggeringUserAction,
                    RecoveryAction = (int)recoveryAction,
                },
                secureEnvState,
                guestDiskDetails);

        /// <summary>
        /// Record of the user's answer to the game reinstall dialog: whether games were selected and,
        /// when they were, how many (<paramref name="reinstallContext"/>).
        /// </summary>
        public static RecordDetails CreateGameSelectionRecordDetails(
            RecoveryDialogType dialogType,
            TriggeringUserAction triggeringUserAction,
            bool areGamesSelected,
            SecureEnvState? secureEnvState,
            GuestDiskDetails? guestDiskDetails,
            RecoveryDialogDetails.Types.ReinstallContext? reinstallContext) =>
            CreateRecordDetails(
                new RecoveryDialogDetails
                {
                    DialogType = (int)dialogType,
                    TriggeringUserAction = (int)triggeringUserAction,
                    GamesSelected = areGamesSelected,
                    ReinstallContext = reinstallContext,
                },
                secureEnvState,
                guestDiskDetails);

        private static RecordDetails CreateRecordDetails(
            RecoveryDialogDetails recoveryDialogDetails,
            SecureEnvState? secureEnvState,
            GuestDiskDetails? guestDiskDetails) =>
            new()
            {
                RecoveryDialogDetails = recoveryDialogDetails,
                GuestDiskDetails = guestDiskDetails,
                SecureEnvErrorDetails = secureEnvState is null
                    ? null
                    : DatagramRecordUtils.CreateSecureEnvErrorDetails(secureEnvState),
            };
    }
}

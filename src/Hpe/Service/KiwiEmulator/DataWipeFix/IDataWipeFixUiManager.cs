using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Service.AppLibrary;

namespace Google.Hpe.Service.KiwiEmulator.DataWipeFix
{
    /// <summary>
    /// Repair flow scripted user response.
    /// </summary>
    public enum RecoveryAction
    {
        /// <summary>User cancelled the repair flow without taking any actions.</summary>
        Cancel,

        /// <summary>User chose to restart the emulator instance only.</summary>
        Restart,

        /// <summary>User chose to reinstall all previously installed games.</summary>
        Reinstall,

        /// <summary>User chose to delete the userdata image, causing a fresh guest state.</summary>
        Delete,
    }

    /// <summary>
    /// Structural, top level representation of userdata repair dialogs
    /// </summary>
    public enum RecoveryDialogType
    {
        /// <summary>Option to restart only. </summary>
        RestartOnly,

        /// <summary>Default action is restart.</summary>
        RestartDefault,

        /// <summary>Default action is reinstall.</summary>
        ReinstallDefault,

        /// <summary>Provides the user with a list of games to select and reinstall.</summary>
        ReinstallGames,

        /// <summary>Default action is repair, followed by delete and restart</summary>
        RepairAndDeleteWithRestartAsDefault,

        /// <summary>Default action is repair, followed by restart and delete</summary>
        RepairAndDeleteWithDeleteAsDefault
    }

    /// <summary>
    /// DataWipeFix Ui dialog management interface
    /// </summary>
    public interface IDataWipeFixUiManager
    {
        /// <summary>
        /// Shows the recovery dialog
        /// </summary>
        /// <param name="token"> cancellation token to abort UI work.</param>
        /// <param name="dialogType"> type of dialog to present to the user.</param>
        /// <param name="triggeringAction"> what point in which did we invoke the dialog.</param>
        Task<RecoveryAction> ShowRecoveryDialogAsync(CancellationToken token, RecoveryDialogType dialogType, TriggeringUserAction triggeringAction);

        /// <summary>
        /// Shows the re-install dialog
        /// </summary>
        /// <param name="recentGames"> user's installed games to present to the user for reinstallation.</param>
        /// <param name="isRepairFlow">Indicates whether this dialog is a part of the full data wipe recovery flow.</param>
        /// <param name="cancellationToken"> cancellation token to abort UI work.</param>
        Task<List<string>> ShowReinstallGamesDialogAsync(
            List<SingleApp> recentGames,
            bool isRepairFlow,
            CancellationToken cancellationToken);

        /// <summary>
        /// Dismiss all DataWipeFix Dialogs
        /// </summary>
        void DismissDataWipeDialogs();

        /// <summary>
        /// Show a system notification after reinstall is complete
        /// </summary>
        /// <param name="title"> notification title.</param>
        /// <param name="body"> notification content to describe why user should verify data in game.</param>
        void ShowReinstallCompleteNotification(string title, string body);
    }
}

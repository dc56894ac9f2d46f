using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Service.DataWipeFix;
using Google.Hpe.Service.ToastNotifications;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Service.UI;

namespace Google.Hpe.Service.KiwiEmulator.DataWipeFix
{
    /// <summary>
    /// Shows the data wipe fix dialogs and the reinstall-complete toast. The recovery dialog is a
    /// themed dialog with two buttons: the dialog type's default action is the primary one and its
    /// next action the secondary one; closing it without a choice is a cancel. The reinstall dialog
    /// is the games window, where the user ticks the games to reinstall.
    /// </summary>
    public class DataWipeFixUiManager : IDataWipeFixUiManager
    {
        private const string RecoveryHeader = "Your games need attention";
        private const string RecoveryBody =
            "Some game data could not be read. Choose how to fix it.";
        private const string ReinstallHeader = "Reinstall your games";

        private readonly IDialogService _dialogService;
        private readonly IToastNotificationService _toastNotificationService;
        private readonly Dispatcher _dispatcher;
        private readonly object _lock = new();
        private CancellationTokenSource _dismissCts = new();

        /// <param name="dispatcher">The dispatcher of the main thread, where the reinstall window is made.</param>
        public DataWipeFixUiManager(
            IDialogService dialogService, IToastNotificationService toastNotificationService, Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
            _dialogService = Require.NotNull(dialogService);
            _toastNotificationService = Require.NotNull(toastNotificationService);
        }

        /// <inheritdoc />
        public async Task<RecoveryAction> ShowRecoveryDialogAsync(
            CancellationToken token, RecoveryDialogType dialogType, TriggeringUserAction triggeringAction)
        {
            var (primary, secondary) = ActionsOf(dialogType);
            var model = new DialogModel
            {
                Header = RecoveryHeader,
                Body = RecoveryBody,
                PrimaryAction = LabelOf(primary),
                SecondaryAction = LabelOf(secondary),
                HasTitlebar = true,
            };

            return await ShowAsync(model, token) switch
            {
                DialogOutcome.Primary or DialogOutcome.PrimaryClose => primary,
                DialogOutcome.Secondary or DialogOutcome.SecondaryClose => secondary,
                _ => RecoveryAction.Cancel,
            };
        }

        /// <inheritdoc />
        public Task<List<string>> ShowReinstallGamesDialogAsync(
            List<SingleApp> recentGames, bool isRepairFlow, CancellationToken cancellationToken)
        {
            var viewModel = new MultipleGamesDialogViewModel(
                ReinstallHeader,
                isRepairFlow
                    ? "To repair, your game data will be deleted. Choose the games to reinstall afterwards."
                    : "Your game data was reset. Choose the games to reinstall.",
                isRepairFlow ? "Repair and reinstall" : "Reinstall",
                isRepairFlow ? "Cancel" : "Skip",
                width: 480,
                isGamesListComplete: true,
                recentGames,
                allGamesOptionText: "All games");
            CancellationToken dismissToken;
            lock (_lock)
            {
                dismissToken = _dismissCts.Token;
            }

            // The games the user ticked, or null when the dialog was declined, closed or dismissed.
            return _dispatcher.InvokeAsync(() =>
            {
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, dismissToken);
                if (!_dialogService.Enabled || linked.IsCancellationRequested)
                {
                    return null!;
                }

                var window = new MultipleGamesDialogWindow(viewModel);
                using var registration = linked.Token.Register(() => window.Dispatcher.BeginInvoke(window.Close));
                return window.ShowDialog() == true
                    ? viewModel.Games.Where(game => game.IsChecked).Select(game => game.PackageName).ToList()
                    : null!;
            }).Task;
        }

        /// <inheritdoc />
        public void DismissDataWipeDialogs()
        {
            CancellationTokenSource dismissed;
            lock (_lock)
            {
                dismissed = _dismissCts;
                _dismissCts = new CancellationTokenSource();
            }

            dismissed.Cancel();
            dismissed.Dispose();
        }

        /// <inheritdoc />
        public void ShowReinstallCompleteNotification(string title, string body)
        {
            _toastNotificationService.TryShowNotification(new ToastNotification
            {
                NotificationType = ToastNotificationType.GamesReinstallComplete,
                NotificationCategory = NotificationCategory.GameLibrary,
                Tag = nameof(ToastNotificationType.GamesReinstallComplete),
                Title = title,
                Body = body,
                HasDismissButton = true,
            });
        }

        /// <summary>
        /// The primary (default) and secondary action of each dialog type.
        /// </summary>
        internal static (RecoveryAction Primary, RecoveryAction Secondary) ActionsOf(RecoveryDialogType dialogType) =>
            dialogType switch
            {
                RecoveryDialogType.RestartOnly => (RecoveryAction.Restart, RecoveryAction.Cancel),
                RecoveryDialogType.RestartDefault => (RecoveryAction.Restart, RecoveryAction.Reinstall),
                RecoveryDialogType.ReinstallDefault => (RecoveryAction.Reinstall, RecoveryAction.Restart),
                RecoveryDialogType.ReinstallGames => (RecoveryAction.Reinstall, RecoveryAction.Cancel),
                RecoveryDialogType.RepairAndDeleteWithRestartAsDefault => (RecoveryAction.Reinstall, RecoveryAction.Restart),
                RecoveryDialogType.RepairAndDeleteWithDeleteAsDefault => (RecoveryAction.Reinstall, RecoveryAction.Delete),
                _ => (RecoveryAction.Restart, RecoveryAction.Cancel),
            };

        private static string LabelOf(RecoveryAction action) => action switch
        {
            RecoveryAction.Restart => "Restart",
            RecoveryAction.Reinstall => "Repair",
            RecoveryAction.Delete => "Delete all game data",
            _ => "Cancel",
        };

        private async Task<DialogOutcome> ShowAsync(DialogModel model, CancellationToken token)
        {
            CancellationToken dismissToken;
            lock (_lock)
            {
                dismissToken = _dismissCts.Token;
            }

            using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, dismissToken);
            try
            {
                return await _dialogService.ShowThemedDialogAsync(model, linked.Token);
            }
            catch (System.OperationCanceledException) when (!token.IsCancellationRequested)
            {
                // Dismissed by DismissDataWipeDialogs: no choice was made.
                return DialogOutcome.None;
            }
        }
    }
}

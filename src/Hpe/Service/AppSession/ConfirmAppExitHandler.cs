using System.Threading.Tasks;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Service.Resources;
using Google.Play.Games.Service.UI;
using StoppingReason = Google.Hpe.Service.AppSession.AppSessionState.Types.Stopping.Types.StoppingReason;

namespace Google.Hpe.Service.AppSession
{
    /// <summary>
    /// Makes way for a game launch when another game is running: asks the user whether to close
    /// the running game, unless the launch is forced, and exits it if so.
    /// </summary>
    public sealed class ConfirmAppExitHandler
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly IDialogService _dialogService;

        public ConfirmAppExitHandler(IDialogService dialogService)
        {
            _dialogService = Require.NotNull(dialogService);
        }

        /// <summary>
        /// Returns true once the running game of <paramref name="runningSession"/> has exited, and
        /// false if the user chose to keep it, in which case it keeps running.
        /// </summary>
        /// <param name="title">Title of the game to be launched, shown as the question's header.</param>
        /// <param name="forceLaunch">Closes the running game without asking.</param>
        public async Task<bool> ConfirmAndExitCurrentGameAsync(
            IAppSessionScope runningSession, string title, bool forceLaunch)
        {
            if (!forceLaunch)
            {
                DialogOutcome outcome = await _dialogService.ShowThemedDialogAsync(new DialogModel
                {
                    Header = title,
                    Body = StringResources.CloseGameSessionConfirmationText,
                    PrimaryAction = StringResources.DialogCloseText,
                    SecondaryAction = StringResources.DialogCancelText,
                });
                if (outcome is not (DialogOutcome.Primary or DialogOutcome.PrimaryClose))
                {
                    _log.Info($"User kept {runningSession.PackageName} running");
                    return false;
                }
            }

            _log.Info($"Exiting {runningSession.PackageName} to launch another game");
            await runningSession.ExitAppAsync(runningSession.PackageName, StoppingReason.ForceLaunch,
                runningSession.AndroidUserController);
            return true;
        }
    }
}

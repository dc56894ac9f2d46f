using System.Threading.Tasks;
using Google.Play.Games.Service.PcGameLibrary.Api;

namespace Google.Play.Games.Service.UI;

/// <summary>
/// Shows the game library's dialogs to the user.
/// </summary>
public interface ILibraryDialogService
{
    /// <summary>
    /// Tells the user that the game could not be launched; completes when the dialog is closed.
    /// </summary>
    /// <param name="gameTitle">The title of the game that failed to launch.</param>
    /// <param name="result">The failed launch result.</param>
    Task ShowLaunchFailedDialogAsync(string gameTitle, LaunchGameResult result);
}

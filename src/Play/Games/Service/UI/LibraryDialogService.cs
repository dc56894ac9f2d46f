using System.Threading.Tasks;
using Google.Hpe.Utils;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Games.Service.Resources;

namespace Google.Play.Games.Service.UI;

/// <summary>
/// Shows the game library's dialogs through the themed <see cref="IDialogService"/>.
/// </summary>
public sealed class LibraryDialogService : ILibraryDialogService
{
    private readonly IDialogService _dialogService;

    public LibraryDialogService(IDialogService dialogService)
    {
        _dialogService = Require.NotNull(dialogService);
    }

    public Task ShowLaunchFailedDialogAsync(string gameTitle, LaunchGameResult result) =>
        _dialogService.ShowThemedDialogAsync(new DialogModel
        {
            Header = string.IsNullOrEmpty(gameTitle)
                ? StringResources.LaunchGameGenericErrorTitle
                : $"{StringResources.LaunchGameGenericErrorTitle}: {gameTitle}",
            Body = StringResources.TryAgainErrorText,
            PrimaryAction = StringResources.GenericYesButtonText,
        });
}

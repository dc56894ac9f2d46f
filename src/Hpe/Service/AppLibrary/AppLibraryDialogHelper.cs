/*
 * Shows a themed error dialog with the given title and body and a single primary button. The
 * dialog call is not awaited, so this method returns without waiting for the user.
 */
using Google.Play.Games.Service.Resources;
using Google.Play.Games.Service.UI;
using System.Threading;

namespace Google.Hpe.Service.AppLibrary
{
    public static class AppLibraryDialogHelper
    {
        public static void ShowErrorDialog(IDialogService dialogService, string dialogTitle, string dialogText)
        {
            dialogService.ShowThemedDialogAsync(new DialogModel()
            {
                Header = dialogTitle,
                Body = dialogText,
                PrimaryAction = StringResources.GenericYesButtonText,
            }, CancellationToken.None);
        }
    }
}

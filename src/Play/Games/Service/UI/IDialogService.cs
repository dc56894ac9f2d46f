using System.Threading;
using System.Threading.Tasks;

namespace Google.Play.Games.Service.UI;

/// <summary>
/// Shows the service's dialogs to the user.
/// </summary>
public interface IDialogService
{
    /// <summary>
    /// Whether dialogs are shown. While false, dialog requests complete at once with
    /// <see cref="DialogOutcome.None"/> (for example during background, quiet or test launches).
    /// </summary>
    bool Enabled { get; set; }

    /// <summary>
    /// Shows a dialog in the current theme and completes with the user's choice.
    /// </summary>
    /// <param name="model">The dialog's content.</param>
    /// <param name="cancellationToken">Closes the dialog when cancelled.</param>
    Task<DialogOutcome> ShowThemedDialogAsync(DialogModel model, CancellationToken cancellationToken = default);

    /// <summary>
    /// Asks the user where to save a file; completes with the chosen path, or null when the dialog
    /// was cancelled or dialogs are disabled.
    /// </summary>
    Task<string?> ShowSaveFileDialogAsync(SaveFileDialogContext context);
}

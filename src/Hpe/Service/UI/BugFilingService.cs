namespace Google.Hpe.Service.UI;

using System;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Service.Resources;
using Google.Play.Games.Service.UI;

/// <summary>
/// Bug filing of this program: it has no bug filer of its own, so a bug is always logged by the
/// user through the feedback window, which <see cref="FeedbackPromptNeeded"/> asks its listeners
/// to open.
/// </summary>
public sealed class BugFilingService : IBugFilingService
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    private readonly IDialogService _dialogService;

    public BugFilingService(IDialogService dialogService)
    {
        _dialogService = Require.NotNull(dialogService);
    }

    public event EventHandler? FeedbackPromptNeeded;

    /// <summary>
    /// Always false: no bug is filed automatically, the user files it through the feedback window.
    /// </summary>
    public bool BugFilingEnabled() => false;

    /// <summary>
    /// Shows the error with a button that opens the feedback window, where the user files the bug.
    /// </summary>
    public async Task ShowErrorDialogAsync(string dialogTitle, string dialogText, string bugTitle)
    {
        var outcome = await _dialogService.ShowThemedDialogAsync(new DialogModel
        {
            Header = dialogTitle,
            Body = dialogText,
            PrimaryAction = StringResources.SendFeedbackButtonText,
            SecondaryAction = StringResources.DialogCloseText,
        });
        if (outcome is DialogOutcome.Primary or DialogOutcome.PrimaryClose)
        {
            _log.Info($"User chose to file a bug: {bugTitle}");
            FeedbackPromptNeeded?.Invoke(this, EventArgs.Empty);
        }
    }
}

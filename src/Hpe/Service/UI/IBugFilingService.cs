namespace Google.Hpe.Service.UI;

using System;
using System.Threading.Tasks;

/// <summary>
/// Provides ability to start new bug filing sessions.
/// </summary>
public interface IBugFilingService
{
    /// <summary>
    /// Determines if the bug filing feature is enabled.
    /// </summary>
    /// <returns>True if the bug will be filed. When false, the bug filing UI 
    /// should be shown so that the user can log a bug manually.</returns>
    bool BugFilingEnabled();

    /// <summary>
    /// Event that should be listened to by services that want
    /// to be notified when the unhandled feedback dialog box is needed.
    /// </summary>
    event EventHandler? FeedbackPromptNeeded;

    /// <summary>
    /// Shows an error dialog that lets the user file a bug.
    /// </summary>
    /// <param name="dialogTitle">Title of the dialog.</param>
    /// <param name="dialogText">Text shown in the dialog.</param>
    /// <param name="bugTitle">Title of the bug to file.</param>
    /// <returns>Task representing an asynchronous operation</returns>
    Task ShowErrorDialogAsync(string dialogTitle, string dialogText, string bugTitle);
}

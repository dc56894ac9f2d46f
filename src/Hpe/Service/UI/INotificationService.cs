namespace Google.Hpe.Service.UI;

using System;
using System.Threading.Tasks;

/// <summary>
/// Shows notifications to user.
/// </summary>
public interface INotificationService
{
    /// <summary>
    /// Shows a "splash" screen containing a text notice while awaiting completion of a
    /// provided task.  This can be used to show user feedback while completing a blocking
    /// operation.
    /// </summary>
    /// <param name="notice">Text label displayed the notice window, should be localized.</param>
    /// <param name="taskToRun">Mechanism for signalling completion of work during the life span of
    /// the UI. The returned task should be awaited if any part of asynchronous work needs to complete rather
    /// than merely waiting for this to become true.</param>
    /// <param name="blocking"><c>true</c> for lifetime of taskToRun to be exactly blocked on it, and <c>false</c> for
    /// it to only be as long as necessary for the dialog to be up for the user to read <paramref name="notice"/>.</param>
    void ShowNoticeForTask(
        string notice,
        Func<Task> taskToRun,
        bool blocking = true);

    /// <summary>
    /// Shows a "splash" screen containing an animation while awaiting completion of a
    /// provided task.  This can be used to show user feedback while completing a blocking
    /// operation.
    /// </summary>
    /// <param name="taskToRun">Mechanism for signalling completion of work during the life span of
    /// the UI. The returned task should be awaited if any part of asynchronous work needs to complete rather
    /// than merely waiting for this to become true.</param>
    /// <param name="blocking"><c>true</c> for lifetime of taskToRun to be exactly blocked on it, and <c>false</c> for
    /// it to only be as long as necessary for the dialog to be shown.</param>
    void ShowAnimatedSplashScreen(
        Func<Task> taskToRun,
        bool blocking = true);

    /// <summary>
    /// Shows a "splash" screen containing an animation while awaiting completion of a provided task.
    /// This can be used to show user feedback while completing a blocking operation.
    /// </summary>
    /// <param name="taskToRun">
    /// Mechanism for signalling completion of work during the life span of the UI.
    /// The returned task should be awaited if any part of asynchronous work needs to complete
    /// rather than merely waiting for this to become true.
    /// </param>
    /// <param name="blocking">
    /// <c>true</c> for lifetime of taskToRun to be exactly blocked on it, and <c>false</c> for
    /// it to only be as long as necessary for the dialog to be shown.
    /// </param>
    void ShowSimplifiedSplashScreen(
        Func<Task> taskToRun,
        bool blocking = true);
}

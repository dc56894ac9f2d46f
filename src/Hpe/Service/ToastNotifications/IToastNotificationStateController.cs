namespace Google.Hpe.Service.ToastNotifications;

using System.Collections.Generic;
using Google.Play.Games.Observables;

/// <summary>
/// Controller for the Toast Notification State
/// </summary>
public interface IToastNotificationStateController
{
    /// <summary>
    /// An observable for the state
    /// </summary>
    IStateObservable<PersistentToastNotificationState> ObservableState { get; }

    /// <summary>
    /// Marks a notification as shown
    /// </summary>
    /// <param name="notificationId">The ID of the notification.</param>
    void MarkNotificationAsShown(string notificationId);

    /// <summary>
    /// Saves the timestamp from the last Get Notifications attempt.
    /// </summary>
    void SaveGetNotificationsAttempt();

    /// <summary>
    /// Remove a notification as shown
    /// </summary>
    void RemoveNotificationsAsShown(IEnumerable<string> ids);

    /// <summary>
    /// Sets the notification settings specified in <paramref name="settings"/> to <c>true</c> in the persistent toast notification state.
    /// </summary>
    void ChangeNotificationSettings(IEnumerable<UserNotificationSetting> settings);
}

namespace Google.Hpe.Service.ToastNotifications;

using System;
using Google.Hpe.Service.TrayIcon;
using Microsoft.Toolkit.Uwp.Notifications;

/// <summary>
/// A service for interacting with Windows notifications
/// </summary>
public interface IToastNotificationService
{
    /// <summary>
    /// An event that is fired when the toast notification is activated.
    /// </summary>
    event EventHandler<ToastArguments> ToastActivated;

    /// <summary>
    /// Attempts to show a notification, returns false if the notification failed to show.
    /// </summary>
    bool TryShowNotification(ToastNotification notification);

    /// <summary>
    /// Remove toast notification with given type and tag from the action center if displayed.
    /// </summary>
    void RemoveNotification(ToastNotificationType type, string tag);

    /// <summary>
    /// Remove toast notifications with given type from the action center if displayed.
    /// </summary>
    void RemoveNotifications(ToastNotificationType type);

    /// <summary>
    /// Remove toast notifications with given type where predicate is true from the action center if displayed.
    /// </summary>
    void RemoveMatchingNotifications(ToastNotificationType type, Func<string, bool> predicate);
}

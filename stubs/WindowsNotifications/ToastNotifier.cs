// Stand-in for Windows.UI.Notifications.ToastNotifier, a WinRT type of the Windows notification platform,
// whose projection can't be used here (built for a newer .NET). Nothing is shown on screen: a shown toast
// is logged and kept in the notification history. The setting is read from the current user's Windows
// notification settings in the registry.
using Google.Play.Games.Logging;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Win32;

namespace Windows.UI.Notifications;

/// <summary>
/// Shows toasts into the notification history and tells whether toasts may be shown.
/// </summary>
public sealed class ToastNotifier
{
    private const string PushNotificationsKeyPath = @"Software\Microsoft\Windows\CurrentVersion\PushNotifications";
    private const string PushNotificationsPolicyKeyPath =
        @"Software\Policies\Microsoft\Windows\CurrentVersion\PushNotifications";

    private static readonly Logger _log = Logger.ForEnclosingType();

    private readonly ToastNotificationHistoryCompat _history;

    internal ToastNotifier(ToastNotificationHistoryCompat history)
    {
        _history = history;
    }

    /// <summary>
    /// Read from the registry on every access: a group policy that turns off toasts wins, then the
    /// user's own switch for all toasts (ToastEnabled = 0).
    /// </summary>
    public NotificationSetting Setting
    {
        get
        {
            if (Registry.GetValue(@"HKEY_CURRENT_USER\" + PushNotificationsPolicyKeyPath,
                    "NoToastApplicationNotification", null) is int noToasts && noToasts == 1)
            {
                return NotificationSetting.DisabledByGroupPolicy;
            }

            return Registry.GetValue(@"HKEY_CURRENT_USER\" + PushNotificationsKeyPath, "ToastEnabled", null)
                is int toastEnabled && toastEnabled == 0
                ? NotificationSetting.DisabledForUser
                : NotificationSetting.Enabled;
        }
    }

    /// <summary>
    /// Shows the toast: logs it and keeps it in the history, in place of a shown toast with the same tag
    /// and group.
    /// </summary>
    public void Show(ToastNotification notification)
    {
        _log.Info($"Toast (group {notification.Group}, tag {notification.Tag}, " +
            $"popup suppressed {notification.SuppressPopup}): {notification.Content}");
        _history.Add(notification);
    }
}

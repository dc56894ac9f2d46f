namespace Google.Hpe.Service.ToastNotifications;

using Windows.UI.Notifications;

/// <summary>
/// Represents Windows notification setting reader
/// </summary>
public interface IWindowsNotificationSettingReader
{
    /// <summary>
    /// Gets current app notification setting
    /// </summary>
    Toast.Types.AppNotificationSetting AppNotificationSetting { get; }
}

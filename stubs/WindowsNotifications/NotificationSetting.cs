// Stand-in for Windows.UI.Notifications.NotificationSetting, a WinRT type of the Windows notification
// platform. Its projection (Microsoft.Windows.SDK.NET) is built for a newer .NET than this program's, so
// it can't be used here; the values are those of the Windows enum.
namespace Windows.UI.Notifications;

/// <summary>
/// Whether the toasts of the app can be shown, and what turned them off.
/// </summary>
public enum NotificationSetting
{
    Enabled = 0,
    DisabledForApplication = 1,
    DisabledForUser = 2,
    DisabledByGroupPolicy = 3,
    DisabledByManifest = 4,
}

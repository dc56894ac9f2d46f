/*
 * Reads the Windows toast notification setting for this app and maps it to the service's
 * AppNotificationSetting values. If the query throws, the exception is logged and Error is
 * returned. Unrecognized platform values are logged and reported as Unspecified, so callers always
 * get a value instead of an exception.
 */
using System;
using Google.Hpe.Utils.Logging;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;
using Microsoft.Toolkit.Uwp.Notifications;
using static Google.Hpe.Service.ToastNotifications.Toast.Types;
using Windows.UI.Notifications;

namespace Google.Hpe.Service.ToastNotifications;

/// <inheritdoc cref="IWindowsNotificationSettingReader" />
public class WindowsNotificationSettingReader : IWindowsNotificationSettingReader
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    public AppNotificationSetting AppNotificationSetting
    {
        get
        {
            try
            {
                // A new notifier is created on every read, so each call queries the current
                // setting.
                return AppNotificationSettingFromNotificationSetting(
                    ToastNotificationManagerCompat.CreateToastNotifier().Setting);
            }
            catch (Exception e)
            {
                _log.Error($"Unable to get {nameof(AppNotificationSetting)} {e:full}");
            }

            return AppNotificationSetting.Error;
        }
    }


    private static AppNotificationSetting AppNotificationSettingFromNotificationSetting(
        NotificationSetting setting)
    {
        switch (setting)
        {
            case NotificationSetting.Enabled:
                return AppNotificationSetting.Enabled;
            case NotificationSetting.DisabledForApplication:
                return AppNotificationSetting.DisabledForApplication;
            case NotificationSetting.DisabledForUser:
                return AppNotificationSetting.DisabledForUser;
            case NotificationSetting.DisabledByGroupPolicy:
                return AppNotificationSetting.DisabledByGroupPolicy;
            case NotificationSetting.DisabledByManifest:
                return AppNotificationSetting.DisabledByManifest;
            default:
                // Unmatched values map to Unspecified, which keeps them apart from the Error
                // returned when the query itself fails.
                _log.Warn($"Unknown NotificationSetting {setting}");
                return AppNotificationSetting.Unspecified;
        }
    }
}

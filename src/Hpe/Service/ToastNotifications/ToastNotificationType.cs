namespace Google.Hpe.Service.ToastNotifications;


/// <summary>
/// Type of toast notification
/// </summary>
public enum ToastNotificationType
{
    /// <summary>
    /// Notification sent after a game finishes downloading.
    /// </summary>
    GameDownloadComplete,

    /// <summary>
    /// Server notification types
    /// </summary>
    Server,

    /// <summary>
    /// Notification sent after detecting malware apps after a game launched.
    /// </summary>
    PlayProtectScanResult,

    /// <summary>
    /// The notification type for all other Android (aka managed) notifications.
    /// Do NOT use this for new notification types.
    /// </summary>
    Android,

    /// <summary>
    /// Notification sent after a game finishes reinstalling after being interrupted by update.
    /// </summary>
    GamesReinstallComplete,
}

/// <summary>
/// Constants used within toast notifications
/// </summary>
public static class ToastNotificationConstants
{
    /// <summary>
    /// The type of notification
    /// </summary>
    public const string Type = "type";

    /// <summary>
    /// Category of android toast notification, indicating where it was wirggerd from in android
    /// </summary>
    public const string Category = "category";

    /// <summary>
    /// As specified in: https://learn.microsoft.com/en-us/windows/apps/design/shell/tiles-and-notifications/adaptive-interactive-toasts
    /// </summary>

    /// <summary>
    /// Toast Notification Action (For Non-Managed/Android Notifications)
    /// </summary>
    public const string Action = "action";

    /// <summary>
    /// Toast Notification Menu Action (For Managed/Android Notifications)
    /// </summary>
    public const string MenuAction = "menuAction";

    /// <summary>
    /// Toast Notification Package Name - Used for managed/Android toast notifications
    /// </summary>
    public const string PackageName = "packageName";

    /// <summary>
    /// Toast Notification Deeplink URL - Used for managed/Android toast notifications
    /// </summary>
    public const string DeepLinkUrl = "deepLinkUrl";

    /// <summary>
    /// Toast Notification Default Action (For Non-Managed/Android Notifications)
    /// </summary>
    public const string DefaultAction = "defaultAction";

    /// <summary>
    /// Toast Notification Default Deeplink URL
    /// </summary>
    public const string DefaultDeepLinkUrl = "defaultDeepLinkUrl";

    /// <summary>
    /// Toast Notification Button
    /// </summary>
    public const string Button = "button";

    /// <summary>
    /// Toast Notification Server Notification ID
    /// </summary>
    public const string ServerNotificationId = "serverNotificationId";

    /// <summary>
    /// Toast Notification Server Campaign ID
    /// </summary>
    public const string ServerCampaignId = "serverCampaignId";

    /// <summary>
    /// Toast Notification Key
    /// </summary>
    public const string NotificationKey = "notificationKey";

    /// <summary>
    /// Toast Notification Instance Id
    /// </summary>
    public const string InstanceId = "instanceId";
}

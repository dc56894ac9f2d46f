/*
 * Pairs a menu entry's displayed text with the NotificationMenuActionType it triggers.
 */
using static Google.Hpe.Service.ToastNotifications.Toast.Types;

namespace Google.Hpe.Service.ToastNotifications
{
    public struct ToastNotificationMenuItem
    {
        public string Content { get; init; }
        public NotificationMenuActionType Action { get; init; }
    }
}

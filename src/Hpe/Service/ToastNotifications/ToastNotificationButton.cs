/*
 * Describes one toast button: its label, its action, an optional deep-link target and which
 * activation slot it fills.
 */
using static Google.Hpe.Service.ToastNotifications.Toast.Types;

namespace Google.Hpe.Service.ToastNotifications
{
    public struct ToastNotificationButton
    {
        public string Content { get; init; }
        public NotificationActionType Action { get; init; }
        public string DeepLinkUrl { get; init; }
        public ActivationButton ActivationButton { get; init; }
    }
}

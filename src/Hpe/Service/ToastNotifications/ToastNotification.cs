using System;
using System.Collections.Generic;
using Google.Hpe.Shared.V1;
using static Google.Hpe.Service.ToastNotifications.Toast.Types;

namespace Google.Hpe.Service.ToastNotifications
{
    /// <summary>
    /// A strongly typed representation of a toast notification.
    /// </summary>
    public class ToastNotification
    {
        /// <summary>
        /// Selects which typed activation handler receives the click.
        /// </summary>
        public ToastNotificationType NotificationType { get; init; }

        public NotificationCategory NotificationCategory { get; init; }

        public string Tag { get; init; }

        /// <summary>
        /// The title field of the notification. This can be set to null if the notification
        /// should lack a title.
        /// </summary>
        public string Title { get; init; }

        /// <summary>
        /// The body field of the notification. This can be set to null if the notification
        /// should lack a body.
        /// </summary>
        public string Body { get; init; }

        /// <summary>
        /// The subtitle field of the notification. Optional.
        /// </summary>
        public string AttributionText { get; init; }

        /// <summary>
        /// The image field of the notification. This can be set to null if the notification
        /// should lack a header image.
        /// </summary>
        public Uri ImageUri { get; init; }

        /// <summary>
        /// The key-value concept for passing data to the notification handler without exposing it in UI.
        /// </summary>
        public List<ToastNotificationArgument> Arguments { get; init; }

        /// <summary>
        /// List of buttons shown in the notification. This can be null if the notification should lack
        /// any buttons.
        /// </summary>
        public List<ToastNotificationButton> Buttons { get; init; }

        /// <summary>
        /// Whether or not to add a dismiss button to the notification.
        /// </summary>
        public bool HasDismissButton { get; init; }

        /// <summary>
        /// If set, how the notification should be processed if a user clicks it.
        /// </summary>
        public Toast.Types.NotificationActionType? DefaultAction { get; init; }

        /// <summary>
        /// List of contents in the far right context menu, which is traditionally accessed via the ‘…’ ellipses button.
        /// This can be null if the notification should lack those content.
        /// </summary>
        public List<ToastNotificationMenuItem> MenuItems { get; init; }

        /// <summary>
        /// Optional deep link to another URL to send alongside the default action.
        /// </summary>
        public string DefaultDeepLinkUrl { get; init; }

        /// <summary>
        /// Whether the notification should be shown in Action Center only (without a popup).
        /// </summary>
        public bool SuppressPopup { get; init; }

        /// <summary>
        /// Not set by the debug window; it leaves this null.
        /// </summary>
        public string InstanceId { get; init; }
    }
}

/*
 * Validates server notification protos and converts valid ones into server-type toast
 * notifications. ConvertToToast first runs IsValidNotification and throws on failure, so the
 * conversion steps can rely on the id, the message and the actions being present and well-formed.
 * The primary button is given the Action activation role and the secondary button the Dismiss
 * role. The server id and any campaign id are added as toast arguments under the keys that the
 * activation handler reads back.
 */
using System;
using Google.Hpe.Utils;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using Google.Play.Games.Logging;

namespace Google.Hpe.Service.ToastNotifications
{
    public static class ServerNotificationConverter
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        public static bool IsValidNotification(Notification notification)
        {
            // Notification, message and id are required, along with a title or a body
            if (notification?.Message is null ||
                notification.Id is null || !notification.Id.HasId ||
                !(notification.Message.HasBodyText || notification.Message.HasTitleText))
            {
                return false;
            }

            // All other fields are optional
            // CampaignId in notification.Analytics is optional but if it is declared, it cannot be empty string
            if ((notification.Analytics?.HasCampaignId ?? false) && string.IsNullOrWhiteSpace(notification.Analytics.CampaignId))
            {
                return false;
            }

            // Confirm default action is valid
            if (!IsValidAction(notification.Message.Action, isDismissAllowed: false))
            {
                // A null default action fails here, and so does a Dismiss default action, so any
                // valid notification's body click is an OpenDeepLink with a URL.
                return false;
            }

            // Buttons are optional, but each present button must be valid
            // and a secondary button requires a primary button
            if (notification.Message.PrimaryButton is not null && !IsValidButton(notification.Message.PrimaryButton))
            {
                return false;
            }
            if (notification.Message.SecondaryButton is not null && !IsValidButton(notification.Message.SecondaryButton))
            {
                return false;
            }
            // Example: primary present with secondary null gives true; primary null with secondary
            // present gives false; both null gives true.
            return notification.Message.PrimaryButton is not null || notification.Message.SecondaryButton is null;
        }

        public static ToastNotification ConvertToToast(Notification notification, Uri localImageUrl, string instanceId, string attributionText)
        {
            if (!IsValidNotification(notification))
            {
                _log.Error("Notification is invalid");
                throw new ArgumentException("notification is invalid");
            }

            // The category falls back to the enum default when metadata is missing. Since
            // validation requires an OpenDeepLink default action, DefaultAction ends up Protocol
            // with that link's URL.
            var toastNotification = new ToastNotification { NotificationType = ToastNotificationType.Server,
                NotificationCategory = notification.Metadata?.Category ?? default,
                InstanceId = instanceId,
                AttributionText = attributionText,
                Tag = notification.Id.Id,
                Title = notification.Message.TitleText,
                Body = notification.Message.BodyText,
                ImageUri = localImageUrl,
                Buttons = new(),
                Arguments = new()
                {
                    new ToastNotificationArgument
                    {
                        Key = "serverNotificationId",
                        Value = notification.Id.Id
                    }
                },
                DefaultAction = notification.Message.Action?.OpenDeepLink is not null ? Toast.Types.NotificationActionType.Protocol : null,
                DefaultDeepLinkUrl = notification.Message.Action?.OpenDeepLink?.Url };


            // The campaign id is added only if declared; validation has already rejected a
            // declared blank one.
            if (notification.Analytics?.HasCampaignId ?? false)
            {
                toastNotification.Arguments.Add(
                    new ToastNotificationArgument
                    {
                        Key = "serverCampaignId",
                        Value = notification.Analytics.CampaignId
                    });
            }

            if (notification.Message.PrimaryButton is not null)
            {
                // The role is fixed by position, so a primary button with a Dismiss action still
                // gets the Action activation role.
                toastNotification.Buttons.Add(ConvertToToastButton(notification.Message.PrimaryButton, Toast.Types.ActivationButton.Action));
            }
            if (notification.Message.SecondaryButton is not null)
            {
                toastNotification.Buttons.Add(ConvertToToastButton(notification.Message.SecondaryButton, Toast.Types.ActivationButton.Dismiss));
            }

            return toastNotification;
        }

        private static bool IsValidButton(NotificationButton button)
        {
            // Buttons use the default isDismissAllowed of true, so a button may dismiss while the
            // default action may not.
            return button.HasText && IsValidAction(button.Action);
        }

        private static bool IsValidAction(NotificationAction action, bool isDismissAllowed = true)
        {
            if (action is null)
            {
                return false;
            }

            switch (action.ActionCase)
            {
                case NotificationAction.ActionOneofCase.Dismiss:
                    // Only the caller decides whether Dismiss is acceptable.
                    return isDismissAllowed;
                case NotificationAction.ActionOneofCase.OpenDeepLink:
                    return action.OpenDeepLink.HasUrl;
                // Any other case, including an unset action, fails validation.
                default:
                    _log.Error($"Unsupported server notification action type: {action.ActionCase}");
                    return false;
            }
        }

        private static ToastNotificationButton ConvertToToastButton(NotificationButton serverButton, Toast.Types.ActivationButton activationButton)
        {
            // Action is non-null here because the notification passed validation. For a Dismiss
            // action OpenDeepLink is null, which leaves DeepLinkUrl null.
            return new ToastNotificationButton
            {
                Action = ConvertToToastNotificationAction(serverButton.Action.ActionCase),
                Content = serverButton.Text,
                DeepLinkUrl = serverButton.Action.OpenDeepLink?.Url,
                ActivationButton = activationButton
            };
        }

        private static Toast.Types.NotificationActionType ConvertToToastNotificationAction(NotificationAction.ActionOneofCase serverActionType)
        {
            switch (serverActionType)
            {
                case NotificationAction.ActionOneofCase.OpenDeepLink:
                    return Toast.Types.NotificationActionType.Protocol;
                case NotificationAction.ActionOneofCase.Dismiss:
                    return Toast.Types.NotificationActionType.Dismiss;
                // Validation accepts only the two cases above, so this throw is reached only if
                // the method is called on an action that was not validated.
                default:
                    _log.Error($"Unexpected server notification action type: {serverActionType}");
                    throw new ArgumentException($"Unexpected server notification action type: {serverActionType}");
            }
        }
    }
}

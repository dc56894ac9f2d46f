/*
 * Handles activation of server-originated toasts. It reads the notification id, campaign id,
 * category and pressed button from the toast arguments, then picks a deep link URL from either the
 * button action or the default action. If a URL is found, it schedules async work on the hosted
 * scope and returns true right away. That work opens the deep link through the lazily resolved
 * client module, then logs a click metric with the activation button and whichever server details
 * were present.
 */
using System;
using System.Threading.Tasks;
using Google.Hpe.Service.Client;
using Google.Hpe.Scoping;
using Google.Hpe.Utils;
using Google.Play.Games.DIUtils;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.Recorder.API;
using Microsoft.Toolkit.Uwp.Notifications;
using static Google.Hpe.Service.ToastNotifications.Toast.Types;

namespace Google.Hpe.Service.ToastNotifications
{
    /// <summary>
    /// Inherits from ScopeHosted, managing a scope bound to a root scope for managing this entire service's lifetime.
    /// Notification activation handler that triggers server notification once the notification is activated.
    /// </summary>
    public sealed class ServerNotificationActivationHandler : ScopeHosted, ITypedToastActivationHandler
    {
        private readonly IRecorderModule _recorderModule;
        private readonly IResolvable<IClientModule> _resolvableClientModule;

        public ServerNotificationActivationHandler(
            IRecorderModule recorderModule,
            IResolvable<IClientModule> clientModule) : base()
        {
            _recorderModule = Require.NotNull(recorderModule);
            _resolvableClientModule = Require.NotNull(clientModule);
        }

        public ToastNotificationType ToastNotificationType { get => ToastNotificationType.Server; }

        public bool HandleToastActivation(ToastArguments args)
        {
            // Missing keys leave these values null, and the code below treats null as absent.
            args.TryGetValue("serverNotificationId", out var notificationId);
            args.TryGetValue("serverCampaignId", out var campaignId);
            args.TryGetValue("category", out var notificationCategoryString);
            args.TryGetValue("button", out var button);
            // If the button key is missing or cannot be parsed, TryParse leaves the enum at its
            // default value.
            Enum.TryParse(button, out ActivationButton activationButton);

            // The button keys are tried first. The default-action keys are used only if those do
            // not describe a Protocol action, and in that case the button is overridden to
            // ToastMessageActivation.
            if (CanHandleActivation(args, "action", "deepLinkUrl", out var deepLinkUrl))
            {
                _log.Info($"Handling button activation.");
            }
            else if (CanHandleActivation(args, "defaultAction", "defaultDeepLinkUrl",
                     out deepLinkUrl))
            {
                activationButton = ActivationButton.ToastMessageActivation;
                _log.Info($"Handling default activation.");
            }
            // Covers both the case where no action matched and the case where a matching URL is
            // present but empty.
            if (string.IsNullOrEmpty(deepLinkUrl))
            {
                _log.Warn("Received an activation but could not handle it.");
                return false;
            }

            // The work runs once the scope is active. True is returned without waiting, so a
            // failure to open the link is not reflected in the return value.
            this.WhenActive().AsyncCall(_ =>
                    HandleServerNotificationAsync(notificationId, campaignId, notificationCategoryString, activationButton, deepLinkUrl));

            return true;
        }

        private async Task HandleServerNotificationAsync(
            string notificationId,
            string campaignId,
            string notificationCategoryString,
            ActivationButton activationButton,
            string deepLinkUrl)
        {
            // Metrics are logged only after OpenDeepLinkAsync completes; if it throws, no click
            // event is recorded.
            await _resolvableClientModule.Resolve().OpenDeepLinkAsync(deepLinkUrl);

            // Stays null when all three values are absent; otherwise only the fields that were
            // present get set.
            RecordDetails recordDetails = null;
            if (notificationId is not null || campaignId is not null || notificationCategoryString is not null)
            {
                recordDetails = new RecordDetails { ServerNotificationDetails = new ServerNotificationDetails() };
                if (notificationId is not null)
                {
                    recordDetails.ServerNotificationDetails.NotificationId = notificationId;
                }
                if (campaignId is not null)
                {
                    recordDetails.ServerNotificationDetails.CampaignId = campaignId;
                }
                if (notificationCategoryString is not null)
                {
                    // Example: "Security" parses to ToastNotificationCategory.Security; an unknown
                    // string logs a warning and leaves GenericNotificationDetails unset while
                    // keeping the id fields.
                    if (Enum.TryParse<ToastNotificationCategory>(notificationCategoryString, out var category))
                    {
                        recordDetails.GenericNotificationDetails = new GenericNotificationDetails { ToastNotificationCategory = category };
                    }
                    else
                    {
                        _log.Warn($"Unparsable notification category string: `{notificationCategoryString}`.", "GenericNotificationDetails will not be set.");
                    }
                }
                else
                {
                    _log.Warn("No notification category found. GenericNotificationDetails will not be set.");
                }
            }

            _recorderModule.GlobalRecorderLogger.LogInstantEventWithDescriptor(
                BattlestarEventCode.ToastNotificationClicked, (long)activationButton, recordDetails);

            _log.Info($"Server notification activated: {notificationId}");
        }

        private static bool CanHandleActivation(ToastArguments args, string actionName, string deepLinkUrlName, out string deepLinkUrl)
        {
            deepLinkUrl = null;
            // Evaluation short-circuits, so the URL is read only when the action parses to
            // Protocol; otherwise the method returns false and deepLinkUrl stays null.
            return args.Contains(actionName) &&
                   Enum.TryParse(args[actionName], out NotificationActionType action) &&
                   action == NotificationActionType.Protocol &&
                   args.TryGetValue(deepLinkUrlName, out deepLinkUrl);
        }

        private static readonly Logger _log = Logger.ForEnclosingType();
    }
}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Windows.UI.Notifications;

using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.Resources;
using Google.Play.Games.Service.Recorder.API;
using Microsoft.Toolkit.Uwp.Notifications;
using static Google.Hpe.Service.ToastNotifications.Toast.Types;

namespace Google.Hpe.Service.ToastNotifications
{
    // <summary>
    // Implementation of a toast notification service.
    // </summary>
    public class ToastNotificationService : IToastNotificationService
    {
        // <summary>
        // Constructor.
        // </summary>
        public ToastNotificationService(
            IRecorderModule recorderModule,
            IWindowsNotificationSettingReader windowsNotificationSettingReader)
        {
            _recorderModule = recorderModule.NotNull();
            _windowsNotificationSettingReader = windowsNotificationSettingReader.NotNull();
        }

        // <summary>
        // Clean up toast notification handlers.
        // </summary>
        public static void Uninstall()
        {
            try
            {
                // This function can throw a DesktopBridge exception if the app is run outside a
                // Virtualized MSIX package (such as when unit tests are run on a virtualized GH VM).
                ToastNotificationManagerCompat.Uninstall();
            }
            catch (Exception ex)
            {
                _log.Error($"Failed to uninstall: {ex:full}");
            }
        }

        // <summary>
        // Handler to receive information about toast activation from Android notification.
        // </summary>
        public event EventHandler<ToastArguments> ToastActivated
        {
            add
            {
                // Captured before adding, so null means this is the first subscriber.
                var previousHandlersCount = _toastActivatedEventHandlers?.GetInvocationList().Count();
                _toastActivatedEventHandlers += value.NotNull();
                if (previousHandlersCount == null)
                {
                    // The OS activation hook is attached once, on the first subscriber, and not
                    // again for later ones.
                    ToastNotificationManagerCompat.OnActivated += HandleToastActivation;
                }
            }
            remove
            {
                _toastActivatedEventHandlers -= value.NotNull();
                // Delegate removal leaves null once the last handler is gone, which is the cue to
                // detach the OS hook so no parsing is done with no listener.
                if (_toastActivatedEventHandlers == null)
                {
                    ToastNotificationManagerCompat.OnActivated -= HandleToastActivation;
                }
            }
        }

        // <summary>
        // Method to handle incoming toast activation event.
        // </summary>
        // <param name="eventArgs">Event lags containing the arguments used to initialize the toast notification that was activated.</param>
        private void HandleToastActivation(ToastNotificationActivatedEventArgsCompat eventArgs)
        {
            ToastArguments toastArguments;
            try
            {
                // Arguments come from the OS activation string; a parse failure is logged and the
                // event is not raised.
                toastArguments = ToastArguments.Parse(eventArgs.Argument);
            }
            catch (Exception ex)
            {
                _log.Error($"Failed to parse toast arguments {ex:full}");
                return;
            }

            _toastActivatedEventHandlers?.Invoke(this, toastArguments);
        }

        // <summary>
        // Show a windows toast notification.
        // </summary>
        // <param name="notification">Notification to be shown.</param>
        // <returns>True if the notification was shown.</returns>
        public bool TryShowNotification(ToastNotification notification)
        {
            // The setting is re-read on every call, so a change in Windows settings takes effect
            // without a restart.
            var appNotificationSetting = _windowsNotificationSettingReader.AppNotificationSetting;
            _recorderModule.GlobalRecorderLogger.LogInstantEventWithDescriptorAndMetric(
                BattlestarEventCode.CANON_STARTUP_APP_NOTIFICATIONS_PREFERENCE,
                (int)appNotificationSetting, 3);
            // Any value other than Enabled suppresses the toast, and the caller gets false.
            if (appNotificationSetting != AppNotificationSetting.Enabled)
            {
                _log.Debug("Not showing notification due to disabled OS notifications.");
                return false;
            }

            try
            {
                ToastContentBuilder(notification)
                    .Show(toast =>
                    {
                        // Group is the type name. RemoveNotifications and RemoveNotification rely
                        // on this exact value to find toasts.
                        toast.Group = notification.NotificationType.ToString();

                        // With no tag, a fresh GUID makes each toast unique, so it can never be
                        // removed by tag. With a tag, the hash is used, so RemoveNotification must
                        // hash the same tag to match.
                        toast.Tag = string.IsNullOrEmpty(notification.Tag)
                            ? Guid.NewGuid().ToString()
                            : GetStringHash(notification.Tag);
                        if (!string.IsNullOrEmpty(notification.Tag))
                        {
                            _originalTagsByHash[toast.Tag] = notification.Tag;
                        }

                        toast.SuppressPopup = notification.SuppressPopup;
                    });

                return true;
            }
            catch (Exception ex)
            {
                _log.Error($"Failed to show notification {ex:full}");
                return false;
            }
        }

        private static string GetStringHash(string tag)
        {
            // The field is thread-static because a SHA256 instance is not safe for concurrent use;
            // each thread lazily gets its own.
            if (_sha256 == null)
            {
                _sha256 = new SHA256Managed();
            }

            byte[] bytes = Encoding.UTF8.GetBytes(tag);
            // Tag field has a max of 63 chars. Since Android Notification keys contain more characters,
            // using a hash here is necessary to set unique tags for each notification.
            return Convert.ToBase64String(_sha256.ComputeHash(bytes));
        }

        // <summary>
        // Helper function to create ToastContentBuilder from Notifications.
        // https://docs.microsoft.com/en-us/windows/apps/design/shell/tiles-and-notifications/adaptive-interactive-toasts#toast-content-schema
        // </summary>
        private static ToastContentBuilder ToastContentBuilder(ToastNotification notification)
        {
            // The type and category are carried in every activation, including the context-menu
            // items built from this same set.
            var topLevelArguments = new ToastArguments() {
                { "type", notification.NotificationType },
                { "category", notification.NotificationCategory }
            };
            if (notification.Arguments?.Count > 0)
            {
                foreach (var arg in notification.Arguments)
                {
                    // Caller arguments use Add, so a key that duplicates "type", "category" or
                    // another existing key is not silently overwritten.
                    topLevelArguments.Add(arg.Key, arg.Value);
                }
            }

            if (!string.IsNullOrEmpty(notification.InstanceId))
            {
                // This is added after the caller's arguments, so a caller-supplied "instanceId"
                // collides with it.
                topLevelArguments.Add("instanceId", notification.InstanceId);
            }

            var toast = new ToastContentBuilder();
            foreach (var kvp in topLevelArguments)
            {
                toast.AddArgument(kvp.Key, kvp.Value);
            }

            // The first text line becomes the toast title. If only a body is set, the body takes
            // the title slot.
            if (!string.IsNullOrEmpty(notification.Title))
            {
                toast.AddText(notification.Title);
            }

            if (!string.IsNullOrEmpty(notification.Body))
            {
                toast.AddText(notification.Body);
            }

            if (!string.IsNullOrEmpty(notification.AttributionText))
            {
                toast.AddAttributionText(notification.AttributionText);
            }

            if (notification.ImageUri != null)
            {
                toast.AddAppLogoOverride(notification.ImageUri);
            }

            if (notification.DefaultAction != null)
            {
                // The default action and deep link are added to the toast itself but are not in
                // topLevelArguments, so context-menu activations do not carry them.
                toast.AddArgument("defaultAction", notification.DefaultAction.Value);
                if (notification.DefaultDeepLinkUrl != null)
                {
                    toast.AddArgument("defaultDeepLinkUrl",
                        notification.DefaultDeepLinkUrl);
                }
            }

            if (notification.Buttons?.Count > 0)
            {
                foreach (var button in notification.Buttons)
                {
                   var toastButton = new ToastButton()
                       .SetContent(button.Content);

                   // Dismiss buttons close the toast without activating the app. Other buttons
                   // report action, link and button id back through ToastActivated.
                   if (button.Action == NotificationActionType.Dismiss)
                   {
                       toastButton.SetDismissActivation();
                   }
                   else
                   {
                       toastButton.AddArgument("action", button.Action)
                           .AddArgument("deepLinkUrl",
                               button.DeepLinkUrl)
                           .AddArgument("button",
                               button.ActivationButton);
                   }

                   toast.AddButton(toastButton);
                }
            }

            // The settings entry is always the first context-menu item, ahead of any item the
            // notification supplies.
            AddMenuItemToToastBuilder(toast, topLevelArguments, _goToSettingsMenuItem);
            if (notification.MenuItems?.Count > 0)
            {
                foreach (var menuItem in notification.MenuItems)
                {
                    AddMenuItemToToastBuilder(toast, topLevelArguments, menuItem);
                }
            }

            // The dismiss button is appended after all custom buttons, so it always appears last.
            if (notification.HasDismissButton)
            {
                toast.AddButton(new ToastButton()
                    .SetContent(StringResources.GameInstallFinishedNotificationDismissAction)
                    .SetDismissActivation());
            }

            return toast;
        }

        // <summary>
        // Remove a notification with a given type and tag.
        // </summary>
        public void RemoveNotification(ToastNotificationType type, string tag)
        {
            try
            {
                // The default Group if one isn't set in Notification is the type, so we can remove it the same way if
                // it exists. Group has a 16 character max limit, so using type as Group ID is necessary.
                var group = type.ToString();
                // The tag is hashed the same way as in TryShowNotification. Only tagged toasts can
                // be matched here.
                ToastNotificationManagerCompat.History.Remove(GetStringHash(tag), group);
            }
            catch (Exception ex)
            {
                _log.Warn($"Failed to remove the {type} notification with tag {tag}. {ex:full}");
            }
        }

        // <summary>
        // Removes all notifications of the same type.
        // </summary>
        // <param name="type">Notification type.</param>
        public void RemoveNotifications(ToastNotificationType type)
        {
            try
            {
                // The default Group if one isn't set in Notification is the type, so we can remove it the same way if
                // it exists. Group has a 16 character max limit, so using type as Group ID is necessary.
                var group = type.ToString();
                ToastNotificationManagerCompat.History.RemoveGroup(group);
            }
            catch (Exception ex)
            {
                _log.Warn($"Failed to remove all notifications of type {type}. {ex:full}");
            }
        }

        // <summary>
        // Removes all matching notifications based on notification type and passed in predicate on the tag.
        // </summary>
        public void RemoveMatchingNotifications(ToastNotificationType type, Func<string, bool> predicate)
        {
            try
            {
                // The history returns the stored tags, which are already hashed, so the original
                // tag is looked up before the predicate runs and the stored tag is removed as is.
                var group = type.ToString();
                var tagsToRemove = ToastNotificationManagerCompat.History.GetHistory()
                    .Where((n) => n.Group == group
                        && _originalTagsByHash.TryGetValue(n.Tag, out var originalTag)
                        && predicate(originalTag))
                    .Select((n) => n.Tag)
                    .ToList();
                foreach (string tag in tagsToRemove)
                {
                    ToastNotificationManagerCompat.History.Remove(tag, group);
                    _originalTagsByHash.TryRemove(tag, out _);
                }
            }
            catch (Exception ex)
            {
                _log.Warn($"Failed to remove matching notifications of type {type} {ex:full}");
            }
        }

        private static void AddMenuItemToToastBuilder(ToastContentBuilder systemToastBuilder,
            ToastArguments topLevelArguments, ToastNotificationMenuItem menuItem)
        {
            // The builder may not have created an actions container yet, for example when a toast
            // has no buttons.
            if (systemToastBuilder.Content.Actions == null)
            {
                systemToastBuilder.Content.Actions = new ToastActionsCustom();
            }

            // Each menu item gets its own copy of the arguments so that "menuAction" is not added
            // to the shared set. Adding it to the shared set would make the next item's Add throw
            // on a duplicate key.
            var toastArgs = new ToastArguments();
            foreach (var kvp in topLevelArguments)
            {
                toastArgs.Add(kvp.Key, kvp.Value);
            }

            toastArgs.Add("menuAction", menuItem.Action);

            systemToastBuilder.Content.Actions.ContextMenuItems.Add(
                new ToastContextMenuItem(menuItem.Content, toastArgs.ToString()));
        }

        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly IRecorderModule _recorderModule;
        private readonly IWindowsNotificationSettingReader _windowsNotificationSettingReader;

        [ThreadStatic] private static SHA256Managed _sha256;

        private EventHandler<ToastArguments> _toastActivatedEventHandlers;

        private readonly ConcurrentDictionary<string, string> _originalTagsByHash =
            new ConcurrentDictionary<string, string>();

        private static readonly ToastNotificationMenuItem _goToSettingsMenuItem = new ToastNotificationMenuItem
        {
            Content = StringResources.NotificationSettingsMenuAction,
            Action = NotificationMenuActionType.GoToNotificationSettings
        };
    }
}

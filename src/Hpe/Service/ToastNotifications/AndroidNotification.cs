/*
 * Turns Android notifications raised by the emulator into Windows toast notifications and clears
 * them again when the emulator stops or the scope ends. Once the scope is active, each
 * AndroidNotificationRequested event maps the Android user to an app library, keeps only
 * notifications from user-installed, titled games that are not blocklisted, and shows a toast for
 * each activation message. The toast carries the package name and the Android notification key as
 * arguments, plus a mute menu item. A shown toast is logged against the instance's scope through
 * the instances controller, which is obtained while the scope is activating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Service.AppSession;
using Google.Hpe.Service.Instances;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.AndroidUsers.API;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Games.Service.Resources;

namespace Google.Hpe.Service.ToastNotifications
{
    /// <summary>
    /// Scope lifecycle: OnActivatingAsync gets the instances controller, OnActive subscribes and
    /// starts watching the emulator, and OnInvalidated clears toasts and unsubscribes.
    /// </summary>
    public sealed class AndroidNotification : Scope
    {
        /// <summary>
        /// Joins the game title and the attribution text into one line, for example "Game •
        /// attribution".
        /// </summary>
        private const string AttributionDivider = " • ";
        
        private static readonly Logger _log =
            Logger.ForEnclosingType();

        /// <summary>
        /// Notifications stamped within this window after the emulator started are only placed in
        /// the action center, without a popup.
        /// </summary>
        private static readonly TimeSpan _minimumTimeBeforeToasts =
            TimeSpan.FromMinutes(2);

        private readonly IToastNotificationService _toastNotificationService;
        private readonly IEmulatorModule _emulatorModuleRef;
        private readonly IAndroidUsersModule _androidUsersModule;
        private readonly IAppLibraryModule _appLibraryModule;
        private readonly IAppSessionModule _appSessionModule;
        private readonly AndroidGameLibraryUtils _androidGameLibraryUtils;
        private readonly INotificationAttributionHelper _attributionHelper;
        private readonly IInstancesModule _instancesModule;
        private IInstancesController _instancesController;

        /// <summary>
        /// Package names whose notifications are always dropped, whatever the game library says.
        /// </summary>
        private readonly ISet<string> _blocklist;

        internal AndroidNotification(
            IToastNotificationService toastNotificationService,
            IEmulatorModule emulatorModuleRef,
            IAndroidUsersModule androidUsersModule,
            IAppLibraryModule appLibraryModule,
            IAppSessionModule appSessionModuleRef,
            AndroidGameLibraryUtils androidGameLibraryUtils,
            ISet<string> blocklist,
            INotificationAttributionHelper attributionHelper,
            IInstancesModule instancesModule
            ) : base(null)
        {
            _toastNotificationService =
                Require.NotNull(toastNotificationService);

            _emulatorModuleRef =
                Require.NotNull(emulatorModuleRef);

            _androidUsersModule =
                Require.NotNull(androidUsersModule);

            _appLibraryModule =
                Require.NotNull(appLibraryModule);

            _appSessionModule =
                Require.NotNull(appSessionModuleRef);

            _androidGameLibraryUtils =
                Require.NotNull(androidGameLibraryUtils);

            _blocklist = blocklist;

            _attributionHelper =
                Require.NotNull(attributionHelper);

            _instancesModule =
                Require.NotNull(instancesModule);
        }

        protected override async Task OnActivatingAsync()
        {
            // ShowAndroidNotification reads this controller to log the shown event in the
            // instance's scope.
            _instancesController = await AddGuardiansAsync(_instancesModule.Controller);
        }

        protected override void OnActive()
        {
            _emulatorModuleRef.AndroidNotificationRequested +=
                HandleAndroidNotificationRequested;

            // Not awaited: the loop runs on its own for as long as the emulator state keeps
            // producing changes.
            ObserveEmulatorStateAsync();
        }

        protected override void OnInvalidated()
        {
            // Clears every Android toast left in the Windows notification center, so none stays
            // behind once this scope is gone.
            _toastNotificationService.RemoveNotifications(
                ToastNotificationType.Android);
            
            _log.Info($"Removed all Android notifications from the Windows notification center due ",
                      $"to BSS shutting down.");

            _emulatorModuleRef.AndroidNotificationRequested -=
                HandleAndroidNotificationRequested;
        }

        internal void HandleAndroidNotificationRequested(
            object sender, 
            AndroidUserEventArgs<AndroidNotificationRequest> args)
        {
            try
            {
                var androidUserId = new AndroidUserId {Id = args.AndroidUserId};

                // Until the app library state is available, incoming notifications are dropped and
                // are not retried.
                if (!_appLibraryModule.ObservableAppLibraryModuleState.TryGetCurrentState(out var appLibraryModuleState))
                {
                    return;
                }
                
                // Users with no associated app library get no toasts.
                var appLibraryId = FindAppLibraryIdByAndroidUserId(androidUserId);
                if (appLibraryId is null)
                {
                    return;
                }

                // A single event can carry several notifications; each one is filtered and handled
                // on its own.
                foreach (var androidNotification in
                         args.Data.Notification.Where(n => IsValidNotification(n, appLibraryModuleState, appLibraryId, _blocklist)))
                {
                    _log.Info($"Received notification: {androidNotification.NotificationKey}.");
                    
                    switch (androidNotification.EventType)
                    {
                        // Only activation messages produce a toast; every other event type is
                        // logged and skipped.
                        case V1.AndroidNotification.Types.EventType.ActivationMessageReceived:
                            ShowAndroidNotification(androidNotification, appLibraryId, appLibraryModuleState);
                            break;
                        default:
                            _log.Warn($"Unhandled android notification event type: {androidNotification.EventType}");
                            break;
                    }
                }
            }
            catch (Exception exception)
            {
                // All failures are caught here, so an exception never reaches the code that raised
                // the emulator event.
                _log.Error($"Error while trying to show notification: {exception:full}");
            }
        }
        
        /// <summary>
        /// Checks run in this order: blocklist, app library, package present in that library, a
        /// game that the user installed, and a non-empty title. The first failing check logs a
        /// reason and rejects the notification.
        /// </summary>
        private static bool IsValidNotification(
            V1.AndroidNotification androidNotification,
            AppLibraryModuleState appLibraryModuleState,
            AppLibraryId appLibraryId,
            ISet<string> blockList)
        {
            if (blockList.Contains(androidNotification.PackageName))
            {
                _log.Warn(
                    $"Notification from {androidNotification.PackageName} blocked -- on blocklist");
                return false;
            }
            
            if (!appLibraryModuleState.AndroidGameLibraries.TryGetValue(
                    appLibraryId,
                    out var androidGameLibraryState))
            {
                _log.Warn($"Failed to get Android Game Library for {appLibraryId}");
                return false;
            }

            if (!androidGameLibraryState.AndroidGames.TryGetValue(
                androidNotification.PackageName, out var singleApp))
            {
                _log.Warn($"Failed to get SingleApp with package name: {androidNotification.PackageName} for",
                    $"{appLibraryId}");
                return false;
            }

            // A null singleApp also counts as not a game, so the IsUserInstalled call that follows
            // never runs on null.
            var isNotGame = singleApp?.GameMetadata == null;
            if (isNotGame || !singleApp.IsUserInstalled())
            {
                _log.Warn($"Notification is not from a game. {androidNotification.NotificationKey}");
                return false;
            }

            // The title is required because ShowAndroidNotification builds the attribution line
            // from it.
            if (string.IsNullOrEmpty(singleApp.GetTitle()))
            {
                _log.Info($"Failed to get game title for: {androidNotification.PackageName}");
                return false;
            }

            return true;
        }
        
        private async Task ObserveEmulatorStateAsync()
        {
            await foreach (var (_, state) in _emulatorModuleRef.ObservableEmulatorState.LatestChangesAsync())
            {
                // Every change into a stopping state clears the toasts again, so several stops in
                // a row are all handled.
                if (state.IsStopping())
                {
                    _toastNotificationService.RemoveNotifications(ToastNotificationType.Android);
                    _log.Info($"Removed all Android notifications from the Windows notification center due ",
                        $"to the emulator stopping.");
                }
            }
        }

        private void ShowAndroidNotification(
            V1.AndroidNotification androidNotification,
            AppLibraryId appLibraryId,
            AppLibraryModuleState appLibraryModuleState)
        {
            // The library and package lookups repeat those in IsValidNotification, against the
            // same state snapshot passed in by the caller.
            if (!appLibraryModuleState.AndroidGameLibraries.TryGetValue(
                    appLibraryId,
                    out var androidGameLibraryState))
            {
                _log.Warn($"Failed to get AndroidGameLibraryState for {appLibraryId}");
                return;
            }
            
            if (!androidGameLibraryState.AndroidGames.TryGetValue(
                    androidNotification.PackageName,
                    out var singleApp))
            {
                _log.Info(
                    $"Failed to get SingleApp with package name: {androidNotification.PackageName} for", 
                    $"{appLibraryId}");
                return;
            }

            var title = singleApp.GetTitle();

            // A fresh GUID is used as the toast tag on each call, so two toasts are never grouped
            // under one tag; the Android key travels separately in the arguments.
            var notificationKey = Guid.NewGuid().ToString();
            var onlyShowOnActionCenter = ShouldShowSilently(androidNotification);

            // The instance ID is required: without it there is no scope to log against, so the
            // notification is dropped.
            var (instanceId, attributionText) = 
                _attributionHelper.GetInstanceIdAndAttributionText(appLibraryId);

            if (instanceId == null)
            {
                _log.Warn($"Failed to get instance ID, not showing notification.");
                return;
            }
            // With empty attribution the attribution line is the bare game title.
            if (!string.IsNullOrEmpty(attributionText))
            {
                title += $"{AttributionDivider}{attributionText}";
            }

            // The toast title and body come from the Android notification itself, while the game
            // name goes into AttributionText.
            var notification = new ToastNotification
            {
                NotificationType = ToastNotificationType.Android,
                NotificationCategory = NotificationCategory.Android,
                InstanceId = instanceId.AsExplicitString(),
                Tag = notificationKey,
                Title = androidNotification.Title,
                Body = androidNotification.Text,
                ImageUri = new Uri(_androidGameLibraryUtils.GetAppIconFilePath(
                        androidNotification.PackageName,
                        appLibraryId)),
                AttributionText = title,
                SuppressPopup = onlyShowOnActionCenter,
                Arguments = new List<ToastNotificationArgument>
                {
                    new ToastNotificationArgument
                    {
                        // These argument keys are the ones the activation handler reads back when
                        // the toast is clicked.
                        Key = "packageName",
                        Value = androidNotification.PackageName
                    },
                    new ToastNotificationArgument
                    {
                        Key = "notificationKey",
                        Value = androidNotification.NotificationKey
                    }
                },
                MenuItems = new List<ToastNotificationMenuItem>
                {
                    new ToastNotificationMenuItem
                    {
                        // The mute item sends MuteApp back as the menu action, which the
                        // activation handler turns into a mute request for this package.
                        Content = StringResources.TurnOffAndroidNotificationForGameMenuItem,
                        Action = Toast.Types.NotificationMenuActionType.MuteApp
                    }
                }
            };

            // The metrics event is recorded only when the toast service reports that the toast was
            // actually shown.
            if (_toastNotificationService.TryShowNotification(notification))
            {
                _log.Info($"Notification shown for package: {androidNotification.PackageName}", 
                    $"instanceId: {instanceId}");
                
                // Session state is captured right after showing, so the metrics describe what was
                // running at that moment.
                var appSessionModuleState = _appSessionModule.ObservableAppSessionModuleState.GetCurrentState();


                var androidNotificationDetails = GetAndroidNotificationDetails(
                    appSessionModuleState,
                    androidNotification.PackageName,
                    onlyShowOnActionCenter);

                // The event is written in the instance's own scope, once that scope is active.
                WhenActive(_instancesController
                    .GetInstanceScope(instanceId))
                    .BlockingCall(instance =>
                    {
                        instance.RecorderLogger.LogInstantEvent(
                            BattlestarEventCode.AndroidNotificationShown,
                            new RecordDetails
                            {
                                PackageDetails = new PackageDetails
                                {
                                    PackageName = androidNotification.PackageName
                                },
                                AndroidNotificationDetails = androidNotificationDetails,
                                GenericNotificationDetails = new GenericNotificationDetails
                                {
                                    ToastNotificationCategory = ToastNotificationCategory.Android
                                }
                            });
                    });
            }

        }
        
        private static AndroidNotificationDetails GetAndroidNotificationDetails(
            AppSessionModuleState appSessionModuleState,
            string packageName,
            bool shouldShowSilently)
        {
            // The game counts as running if any app session has the same package name, ignoring
            // case. Full screen is true if any session, from any game, is in full window mode.
            return new AndroidNotificationDetails
            {
                IsNotificationShownAsPopup = !shouldShowSilently,
                WasNotificationGameRunning = appSessionModuleState.AppSessions().Any(
                    s => string.Equals(packageName, s.PackageName, StringComparison.InvariantCultureIgnoreCase)),
                IsFullScreenAppSession = appSessionModuleState.AppSessions().Any(
                    s => s.WindowMode == WindowState.Types.Mode.Full)
            };
        }

        private bool ShouldShowSilently(V1.AndroidNotification notification)
        {
            // Uses the start time of the current Running state; when the emulator isn't running
            // this is null.
            var startTimeMs = _emulatorModuleRef.
                ObservableEmulatorState.GetCurrentState().Running?.StartedTimestampMs;
            if (startTimeMs is not null)
            {
                // Example: started at 1,000,000 ms, so the cutoff is 1,120,000 ms. A notification
                // stamped 1,100,000 is silent, and one stamped 1,200,000 pops up.
                return (startTimeMs.Value + (long)_minimumTimeBeforeToasts.TotalMilliseconds) > 
                        notification.TimestampMs;
            }

            // Without a known start time the toast is always silent.
            return true;
        }
        
        private AppLibraryId FindAppLibraryIdByAndroidUserId(AndroidUserId androidUserId)
        {
            // Two lookups: user ID to user token, then user token to app library ID; the caller
            // handles a null result.
            var androidUserToken = _androidUsersModule.FindAndroidUserTokenById(androidUserId);
            return _instancesModule.FindAppLibraryIdByAndroidUserToken(androidUserToken);
        }
    }
}

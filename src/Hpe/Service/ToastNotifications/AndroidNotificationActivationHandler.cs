/*
 * Handles clicks on Android toasts, either opening the game or muting its notifications through
 * the Android user. HandleToastActivation checks the packageName, notificationKey and instanceId
 * arguments and resolves its modules lazily on first use. It then schedules the work on the
 * instances controller and returns at once. The async path tells a mute menu action apart from a
 * plain click: a click launches the game through the app library controller, and a mute sends a
 * mute response through the instance's Android user controller. Each path records a metrics event
 * in the instance's scope.
 */
using System;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.AndroidUsers;
using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Service.Instances;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Play.Games.DIUtils;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.AndroidUsers.API;
using Microsoft.Toolkit.Uwp.Notifications;

namespace Google.Hpe.Service.ToastNotifications
{
    /// <summary>
    /// Registered for ToastNotificationType.Android toasts.
    /// </summary>
    public sealed class AndroidNotificationActivationHandler : ScopeHosted, ITypedToastActivationHandler
    {
        private static readonly Logger _log =
            Logger.ForEnclosingType();

        private readonly IResolvable<IAppLibraryModule> _resolvableAppLibraryModule;
        private readonly IResolvable<IInstancesModule> _resolvableInstancesModule;

        /// <summary>
        /// Filled in on the first activation and reused after that.
        /// </summary>
        private IAppLibraryModule? _appLibraryModule;
        private IInstancesModule? _instancesModule;
        /// <summary>
        /// Set inside the instances controller callback before the async handling starts, and read
        /// by both click paths.
        /// </summary>
        private IInstancesController? _instancesController;

        public AndroidNotificationActivationHandler(
            IResolvable<IAppLibraryModule> resolvableAppLibraryModule,
            IResolvable<IInstancesModule> resolvableInstancesModule
            ) :
            base(null)
        {
            _resolvableAppLibraryModule = Require.NotNull(resolvableAppLibraryModule);
            _resolvableInstancesModule = Require.NotNull(resolvableInstancesModule);
        }
        
        public ToastNotificationType ToastNotificationType => ToastNotificationType.Android;
        
        public bool HandleToastActivation(ToastArguments args)
        {
            // A missing argument makes this return false, so the activation is reported as not
            // handled.
            if (!args.TryGetValue("packageName", out var packageName))
            {
                _log.Warn($"Failed to handle CTA because the package name was not found");
                return false;
            }
            
            if (!args.TryGetValue("notificationKey", out var notificationKey))
            {
                _log.Warn($"Failed to handle CTA because the notification key was not found");
                return false;
            }

            if (!args.TryGetValue("instanceId", out var instanceId))
            {
                _log.Warn($"Failed to handle CTA because the instanceId was not found");
                return false;
            }

            // The modules are resolved here rather than in the constructor, on the first
            // activation that passes the argument checks.
            if (_appLibraryModule is null)
            {
                _appLibraryModule = _resolvableAppLibraryModule.Resolve();
            }
            
            if (_instancesModule is null)
            {
                _instancesModule = _resolvableInstancesModule.Resolve();
            }

            // Not awaited: the work runs once the instances controller is active, and true is
            // returned before that happens.
            WhenActive(_instancesModule.Controller)
                .AsyncCall((instancesController, _) =>
                {
                    _instancesController = instancesController;
                    return HandleAndroidNotificationActionAsync(
                        args, packageName, notificationKey, instanceId);
                });

            return true;
        }

        private async Task HandleAndroidNotificationActionAsync(
            ToastArguments args, 
            string packageName, 
            string notificationKey,
            string instanceId)
        {
            // Only a menuAction that parses to MuteApp mutes the game; a missing, unparsable or
            // different value counts as a normal click.
            if (args.TryGetValue("menuAction", out var menuActionString) &&
                Enum.TryParse(menuActionString, out Toast.Types.NotificationMenuActionType menuActionType) &&
                menuActionType == Toast.Types.NotificationMenuActionType.MuteApp)
            {
                await HandleMuteClickedAsync(
                    packageName, 
                    instanceId);
            }
            else
            {
                await HandleNotificationClickedAsync(
                    notificationKey, 
                    packageName, 
                    instanceId);
            }
        }
        
        private async Task HandleNotificationClickedAsync(
            string notificationKey,
            string packageName,
            string instanceIdString)
        {
            _log.Info($"Notification with key {notificationKey} activated.");

            // An empty instance ID stops the handler before anything is launched or logged.
            if (string.IsNullOrEmpty(instanceIdString))
            {
                _log.Warn($"Failed to get instance ID for activated notification, not launching game");
                return;
            }

            var instanceId = new InstanceId(instanceIdString);

            // If no association gives an app library ID, an empty string is sent as
            // AndroidAppLibraryId.
            var appLibraryId = _instancesModule.FindAssociationsByInstanceId(instanceId).AppLibraryId;

            // Waits for the launch to finish before the click event is logged.
            await WhenActive(_appLibraryModule.Controller)
                .AsyncCall(
                    (c, _) => c.LaunchAsync(
                        new LaunchGameRequest
                        {
                            PackageName = packageName,
                            NotificationKey = notificationKey,
                            LaunchSource = LaunchGameSource.NotificationCenter,
                            AndroidAppLibraryId = appLibraryId?.AsExplicitString() ?? ""
                        }
                        ));
            
            // The click event goes to the recorder of the instance named by the toast, once its
            // scope is active.
            WhenActive(_instancesController
                .GetInstanceScope(instanceId))
                .BlockingCall(instance =>
                {
                    instance.RecorderLogger.LogInstantEvent(
                        BattlestarEventCode.AndroidNotificationClickedRaw,
                        new RecordDetails
                        {
                            PackageDetails = new PackageDetails
                            {
                                PackageName = packageName
                            }
                        });
                });
        }

        private async Task HandleMuteClickedAsync(string packageName, string instanceIdString)
        {
            if (string.IsNullOrEmpty(instanceIdString))
            {
                _log.Warn($"Failed to get instance ID for activated notification, not launching game");
                return;
            }

            // The instance ID string comes straight from the toast arguments.
            var instanceId = new InstanceId(instanceIdString);

            await WhenActive(_instancesController
                .GetInstanceScope(instanceId))
                .BlockingCall(instance =>
                {
                    // The mute is sent only after the instance's Android user is ready, telling
                    // Android to mute this package's notifications.
                    WhenActive(instance.AndroidUserController.EnsureAndroidUserReady())
                        .AsyncCall((c, _) =>
                            c.PerformGameNotificationActionAsync(
                                new AndroidNotificationAction
                                {
                                    PackageName = packageName,
                                    NotificationResponse = new NotificationResponse
                                    {
                                        ResponseType = NotificationResponse.Types.ResponseType.Mute
                                    }
                                }));

                    // The mute event is logged inside the same instance-scope callback as the mute
                    // request.
                    instance.RecorderLogger.LogInstantEvent(
                        BattlestarEventCode.AndroidNotificationMuteClickedRaw,
                                new RecordDetails
                                {
                                    PackageDetails = new PackageDetails
                                    {
                                        PackageName = packageName
                                    }
                                });
                });

            _log.Info($"Muted all notifications for {packageName} via the context menu.");
        }
    }
}

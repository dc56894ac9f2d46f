/*
 * Watches app library and app session state. It shows a toast when a non-quiet install of an
 * Android game finishes, and takes that toast down when the game starts or leaves its library.
 * Once the scope is active, two independent loops consume state changes, each passed
 * InvalidationToken. The library loop keeps two sets across changes: packages seen in a non-quiet
 * Installing state, and packages whose completion toast was recorded. An Installed state for a
 * package in the first set shows the toast and moves the package to the second set. Every toast is
 * keyed by NotificationTag, so removal from either loop addresses the same toast that was shown.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Scoping;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using System.Collections.Generic;
using Google.Hpe.Service.AppSession;
using System;
using Google.Hpe.Service.Instances;
using System.Linq;
using Google.Play.Games.DIUtils;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Resources;
using static Google.Hpe.Service.ToastNotifications.Toast.Types;

namespace Google.Hpe.Service.ToastNotifications;

/// <summary>
/// Shows the notification after a download request is complete
/// </summary>
[SuppressMessage("Member Ordering", "SA1201", Justification = "Record defined after class for readability")]
public class GameDownloadCompleteNotification : Scope
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    private readonly IToastNotificationService _toastNotificationService;
    private readonly IAsyncObservable<AppLibraryModuleState> _appLibraryModuleState;
    private readonly IStateObservable<AppSessionModuleState> _appSessionModuleState;
    private readonly AndroidGameLibraryUtils _androidGameLibraryUtils;
    private readonly INotificationAttributionHelper _attributionHelper;
    private readonly IInstancesModule _instancesModule;

    /// <summary>
    /// This is set in OnActivatingAsync and read in ShowDownloadCompleteNotification with a
    /// null-forgiving operator, so showing a toast depends on activation having run first.
    /// </summary>
    private IInstancesController? _instancesController;

    public GameDownloadCompleteNotification(
        IToastNotificationService toastNotificationService,
        IAppLibraryModule appLibraryModule,
        IAppSessionModule appSessionModule,
        AndroidGameLibraryUtils androidGameLibraryUtils,
        INotificationAttributionHelper attributionHelper,
        IInstancesModule instancesModule)
    {
        _toastNotificationService = Require.NotNull(toastNotificationService);
        _appLibraryModuleState = Require.NotNull(appLibraryModule).ObservableAppLibraryModuleState;
        _appSessionModuleState = Require.NotNull(appSessionModule).ObservableAppSessionModuleState;
        _androidGameLibraryUtils = androidGameLibraryUtils;
        _attributionHelper = Require.NotNull(attributionHelper);
        _instancesModule = Require.NotNull(instancesModule);
    }

    protected override async Task OnActivatingAsync()
    {
        // The controller is awaited during activation so that it is set before OnActive starts the
        // observers that use it.
        _instancesController = await AddGuardiansAsync(_instancesModule.Controller);
    }

    protected override void OnActive()
    {
        // The returned tasks are discarded: both loops run side by side and each keeps its own
        // state.
        _ = ObserveAppLibraryModuleStateAsync();
        _ = ObserveAppSessionModuleStateAsync();
    }

    private async Task ObserveAppLibraryModuleStateAsync()
    {
        // These sets outlive any single state change, carrying install tracking from one change to
        // the next. They are local to this task, so only this loop touches them.
        var userInitiatedAppInstalls = new HashSet<UserLibraryApp>();
        var downloadCompleteNotificationApps = new HashSet<UserLibraryApp>();
        await foreach (var state in _appLibraryModuleState.AllChangesAsync(InvalidationToken))
        {
            ObserveAppLibraryModuleState(state, userInitiatedAppInstalls, downloadCompleteNotificationApps);
        }
    }

    /// <summary>
    /// Walks every app in every Android game library and updates the tracking sets from each app's
    /// state. It then removes toasts whose package is absent from every library collected into
    /// libraryApps for this state.
    /// </summary>
    private void ObserveAppLibraryModuleState(AppLibraryModuleState state, HashSet<UserLibraryApp> userInitiatedAppInstalls, HashSet<UserLibraryApp> downloadCompleteNotificationApps)
    {
        // Rebuilt for each state change. It holds all packages of any library that has a non-quiet
        // Installing app or any Installed app in this state.
        var libraryApps = new HashSet<UserLibraryApp>();

        foreach ((AppLibraryId appLibraryId, var androidGameLibrary) in state.AndroidGameLibraries)
        {
            foreach (SingleApp app in androidGameLibrary.AndroidGames.Values)
            {
                switch (app.StateCase)
                {
                    case SingleApp.StateOneofCase.Installing:
                        // An install is tracked unless its request is explicitly quiet. A missing
                        // UserInitiatedInstall or Request makes the comparison null rather than
                        // true, so such an install is still tracked.
                        if (app?.UserInitiatedInstall?.Request?.Quiet != true)
                        {
                            userInitiatedAppInstalls.Add(new(appLibraryId, app.PackageName));
                            // When installing, add all packages in this library to this list, even if they're not user-initiated. This list is used to
                            // iterate over the downloadCompleteNotificationApps to remove notifications for installs that are no longer present
                            libraryApps.UnionWith(androidGameLibrary.AndroidGames.Keys.Select(packageName => new UserLibraryApp(appLibraryId, packageName)).ToHashSet());
                        }
                        else
                        {
                            // Dropping a quiet install from tracking means its later Installed
                            // state shows no toast.
                            userInitiatedAppInstalls.Remove(new(appLibraryId, app.PackageName));
                        }
                        break;

                    case SingleApp.StateOneofCase.Installed:
                        // Remove returns true only for the first Installed state after a tracked
                        // install. The toast is therefore shown once per install, even though
                        // Installed repeats in later state changes.
                        if (userInitiatedAppInstalls.Remove(new(appLibraryId, app.PackageName)))
                        {
                            ShowDownloadCompleteNotification(appLibraryId, app);
                            // Recorded whether or not ShowDownloadCompleteNotification actually
                            // displayed anything.
                            downloadCompleteNotificationApps.Add(new(appLibraryId, app.PackageName));
                        }
                        // When installed, add all packages in this library to this list, even if they're not user-initiated. This list is used to
                        // iterate over the downloadCompleteNotificationApps to remove notifications for installs that are no longer present
                        libraryApps.UnionWith(androidGameLibrary.AndroidGames.Keys.Select(packageName => new UserLibraryApp(appLibraryId, packageName)).ToHashSet());
                        break;

                    default:
                        // Any other state ends tracking, so a later Installed state without a new
                        // Installing state shows no toast.
                        userInitiatedAppInstalls.Remove(new(appLibraryId, app.PackageName)); // Not expected, but shouldn't be tracked
                        break;
                }
            }
        }

        // Handles the edge case where the app was removed or reinstalled while a notification is present.
        // In this situation the app may go IDLE or INSTALLING without going through INSTALLED, and we need
        // to remove it or else it will linger in downloadCompleteNotificationApps indefinitely.
        // Note that we copy to a list to avoid modifying the set we're iterating over.
        foreach ((AppLibraryId appLibraryId, string packageName) in downloadCompleteNotificationApps.Except(libraryApps).ToList())
        {
            // The tag is built the same way as when the toast was shown, so the service can match
            // it.
            _toastNotificationService.RemoveNotification(ToastNotificationType.GameDownloadComplete, NotificationTag(packageName, appLibraryId));
            downloadCompleteNotificationApps.Remove(new(appLibraryId, packageName));
        }
    }

    private async Task ObserveAppSessionModuleStateAsync()
    {
        await foreach (var state in _appSessionModuleState.AllChangesAsync(InvalidationToken))
        {
            ObserveAppSessionModuleState(state);
        }
    }

    private void ObserveAppSessionModuleState(AppSessionModuleState state)
    {
        // Only sessions that are starting clear the toast for their package.
        foreach (var session in state.AppSessions().Where(s => s.IsStarting()))
        {
            // The session's Android user token is mapped back to a library id so that the tag
            // matches the one built at show time. If no id is found, nothing is removed and a
            // warning is logged.
            var androidAppLibraryId = _instancesModule.FindAppLibraryIdByAndroidUserToken(session.AndroidUserToken);
            if (androidAppLibraryId == null)
            {
                _log.Warn($"No app library found associated with {session.AndroidUserToken}");
            }
            else
            {
                _toastNotificationService.RemoveNotification(ToastNotificationType.GameDownloadComplete, NotificationTag(session.PackageName, androidAppLibraryId));
            }
        }
    }

    private void ShowDownloadCompleteNotification(AppLibraryId androidAppLibraryId, SingleApp app)
    {
        // The helper supplies both the instance the toast is attributed to and the attribution
        // text shown with it.
        var (instanceId, attributionText) = _attributionHelper.GetInstanceIdAndAttributionText(androidAppLibraryId);

        // We should not try to display a notification if there's no Instance
        if (instanceId is null)
        {
            return;
        }

        // The packageName argument set here is the key
        // GameDownloadCompleteNotificationActivationHandler reads back when the toast is
        // activated.
        var notification = new ToastNotification()
        {
            NotificationType = ToastNotificationType.GameDownloadComplete,
            NotificationCategory = NotificationCategory.Ongoing,
            Tag = NotificationTag(app.PackageName, androidAppLibraryId),
            Title = StringResources.GameInstallFinishedNotificationTitle,
            Body = StringResources.GameInstallFinishedNotificationBody.Replace("{GAME_TITLE}", app.GetTitle()),
            ImageUri = new Uri(_androidGameLibraryUtils.GetAppIconFilePath(app.PackageName, androidAppLibraryId)),
            HasDismissButton = true,
            Arguments = new List<ToastNotificationArgument>
            {
                new ToastNotificationArgument
                {
                    Key = "packageName",
                    Value = app.PackageName,
                },
            },
            Buttons = new List<ToastNotificationButton>
            {
                new ToastNotificationButton
                {
                    Content = StringResources.GameInstallFinishedNotificationPlayAction,
                    Action = NotificationActionType.Activate,
                    ActivationButton = ActivationButton.Primary,
                },
            },
            InstanceId = instanceId.AsExplicitString(),
            AttributionText = attributionText,
        };
        // The shown event is recorded only when the service reports that the toast was displayed.
        if (_toastNotificationService.TryShowNotification(notification))
        {
            _log.Info($"Notification shown");
            // The event is logged through the recorder of the instance the toast is attributed to.
            WhenActive(_instancesController!.GetInstanceScope(instanceId)).BlockingCall(instance =>
            {
                instance.RecorderLogger.LogInstantEvent(
                    BattlestarEventCode.GamesNotificationsGameCompleteNotificationShown,
                    new RecordDetails
                    {
                        PackageDetails = new PackageDetails { PackageName = app.PackageName },
                        GenericNotificationDetails = new GenericNotificationDetails { ToastNotificationCategory = ToastNotificationCategory.Ongoing },
                    });
            });
        }
    }

    /// <summary>
    /// Concatenates the package name and the library id with no separator. For example, package
    /// "com.example.game" with an id whose explicit string is "X" gives "com.example.gameX".
    /// Showing and removing both use this method, so the two always agree.
    /// </summary>
    public static string NotificationTag(string packageName, AppLibraryId appLibraryId) => $"{packageName}{appLibraryId.AsExplicitString()}";

    // Record is defined after class for readability
    private record UserLibraryApp(AppLibraryId AndroidAppLibraryId, string PackageName)
    {
        public string Tag => NotificationTag(PackageName, AndroidAppLibraryId);
    }
}

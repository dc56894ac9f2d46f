/*
 * Turns activation of a download-complete toast into a game launch. HandleToastActivation reads
 * the package name and instance id from the toast arguments and lazily resolves the app library
 * and instances modules. It then schedules the launch for when the instances controller is active
 * and returns true without waiting. The launch waits for both the app library controller and the
 * instance's scope, logs the interaction with the chosen action, and asks the app library to
 * launch the package in that instance's library.
 */
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Service.Instances;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using static Google.Hpe.Service.ToastNotifications.Toast.Types;
using Google.Play.Games.DIUtils;
using Google.Play.Games.Metrics;

namespace Google.Hpe.Service.ToastNotifications;

/// <summary>
/// Launches the downloaded game when its download complete notification is activated
/// </summary>
public class GameDownloadCompleteNotificationActivationHandler : ScopeHosted, ITypedToastActivationHandler
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    private readonly IResolvable<IAppLibraryModule> _resolvableAppLibraryModule;
    private readonly IResolvable<IInstancesModule> _resolvableInstancesModule;
    /// <summary>
    /// These are resolved on the first activation rather than in the constructor, and are reused on
    /// later activations.
    /// </summary>
    private IAppLibraryModule? _appLibraryModule;
    private IInstancesModule? _instancesModule;
    private IInstancesController? _instancesController;

    public GameDownloadCompleteNotificationActivationHandler(
        IResolvable<IAppLibraryModule> resolvableAppLibraryModule,
        IResolvable<IInstancesModule> resolvableInstancesModule)
    {
        _resolvableAppLibraryModule = Require.NotNull(resolvableAppLibraryModule);
        _resolvableInstancesModule = Require.NotNull(resolvableInstancesModule);
    }

    public ToastNotificationType ToastNotificationType => ToastNotificationType.GameDownloadComplete;

    public bool HandleToastActivation(Microsoft.Toolkit.Uwp.Notifications.ToastArguments args)
    {
        // If either key is missing, nothing is launched, but true is still returned.
        if (!args.TryGetValue("packageName", out string? packageName) ||
            !args.TryGetValue("instanceId", out string? instanceId))
        {
            return true;
        }

        // A missing action leaves the enum at its default value, which is still logged as the
        // descriptor.
        args.TryGetValue("action", out NotificationActionType action);

        _appLibraryModule ??= _resolvableAppLibraryModule.Resolve();
        _instancesModule ??= _resolvableInstancesModule.Resolve();

        WhenActive(_instancesModule.Controller).AsyncCall(async (instancesController, cancellationToken) =>
        {
            // The controller is stored for the helper below, which reads it with a null-forgiving
            // operator.
            _instancesController = instancesController;
            await HandleGameDownloadCompleteNotificationActionAsync(action, packageName, instanceId);
        });

        return true;
    }

    private async Task HandleGameDownloadCompleteNotificationActionAsync(NotificationActionType action, string packageName, string instanceId)
    {
        try
        {
            // The InstanceId is rebuilt from the argument string. The launch targets that
            // instance's app library id, not any id carried in the toast.
            await WhenActive(_appLibraryModule!.Controller, _instancesController!.GetInstanceScope(new InstanceId(instanceId))).AsyncCall(async (appLibrary, instance, _) =>
            {
                var launchRequest = new LaunchGameRequest
                {
                    PackageName = packageName,
                    LaunchSource = LaunchGameSource.ToastNotification,
                    AndroidAppLibraryId = instance.AppLibraryId.AsExplicitString(),
                };

                instance.RecorderLogger.LogInstantEventWithDescriptor(
                    BattlestarEventCode.GamesNotificationsGameCompleteNotificationInteracted,
                    (int)action,
                    new Google.Play.Games.Metrics.RecordDetails
                    {
                        PackageDetails = new PackageDetails { PackageName = packageName },
                    });

                await appLibrary.LaunchAsync(launchRequest);
            });
        }
        catch
        {
            // Any exception from waiting on the scopes or from launching is caught here and logged
            // only at debug level.
            _log.Debug($"Tried to handle notification for invalidated instance");
        }
    }
}

using Google.Hpe.Scoping;
using Google.Hpe.Service.Client;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using static Google.Hpe.Service.ToastNotifications.Toast.Types;
using Google.Play.Games.DIUtils;

namespace Google.Hpe.Service.ToastNotifications
{
    /// <summary>
    /// Handles activation events from the toast notifications displayed after a user successfully uninstalls and reinstalls
    /// Google Play Games
    /// </summary>
    public sealed class GamesReinstallCompleteNotificationActivationHandler : ScopeHosted, ITypedToastActivationHandler
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly IResolvable<IClientModule> _resolvableClientModule;

        public GamesReinstallCompleteNotificationActivationHandler(IResolvable<IClientModule> clientModule)
        {
            _resolvableClientModule = Require.NotNull(clientModule);
        }

        public ToastNotificationType ToastNotificationType => ToastNotificationType.GamesReinstallComplete;

        public bool HandleToastActivation(Microsoft.Toolkit.Uwp.Notifications.ToastArguments args)
        {
            // Because there are no buttons for this notification, the notification by itself is treated like a big button
            // Thus, only the key for the deep link URL is checked here
            if (!args.TryGetValue("deepLinkUrl", out string? deepLinkUrl))
            {
                // Returning false leaves the activation unhandled when no deep link is present.
                return false;
            }

            var clientModule = _resolvableClientModule.Resolve();

            // Open the deep link URL
            clientModule.OpenDeepLinkAsync(deepLinkUrl).ContinueWith(
                t => _log.Error($"Failed to open deep link: {t.Exception}"),
                System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);

            return true;
        }
    }
}

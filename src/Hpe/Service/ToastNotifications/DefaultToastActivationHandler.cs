using System;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Client;
using Google.Hpe.Utils;
using Google.Play.Games.DIUtils;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.Recorder.API;
using Microsoft.Toolkit.Uwp.Notifications;

namespace Google.Hpe.Service.ToastNotifications
{
    /// <summary>
    /// Fallback activation handler to launch the client in the case that an activator matching the provided information
    /// could not be found.
    /// </summary>
    public class DefaultToastActivationHandler : ScopeHosted, IDefaultToastActivationHandler
    {
        private static readonly Logger _log =
            Logger.ForEnclosingType();

        private readonly IRecorderModule _recorderModule;
        private readonly IResolvable<IClientModule> _resolvableClientModule;
        
        
        public DefaultToastActivationHandler(
            IRecorderModule recorderModule,
            IResolvable<IClientModule> resolvableClientModule
            ) 
            : base(null)
        {
            _recorderModule = Require.NotNull(recorderModule);
            _resolvableClientModule = Require.NotNull(resolvableClientModule);
        }
        
        /// <summary>
        /// Always returns true, since it is the last resort for activations no other handler
        /// claimed.
        /// </summary>
        public bool HandleToastActivation(ToastArguments args)
        {
            // It's possible for this to be resolved while the module is in the process of shutting down, which
            // would throw an exception in the ScopeHosted implementation. Resolve the client module here so we can
            // try and handle the activation before we attempt to acquire a lock on the thread.
            var clientModule = _resolvableClientModule.Resolve();

            // Special case: if the action type is set in the toast's arguments and it's set to LaunchSetting launch
            // the client to the settings link.
            if (args.TryGetValue(
                    "menuAction",
                    out Toast.Types.NotificationMenuActionType actionType) &&
                actionType == Toast.Types.NotificationMenuActionType.LaunchSetting)
            {
                // The settings event is recorded only after LaunchSettingsAsync completes.
                _log.Info($"Launching the client to settings due to menu action");
                WhenActive(clientModule.
                    GetClientController()).
                    AsyncCall(async (c, _) =>

                    {
                        await c.LaunchSettingsAsync();
                        _recorderModule.GlobalRecorderLogger.LogInstantEvent(
                            BattlestarEventCode.GenericNotificationSettingsLaunched,
                            GetRecordDetails(args));
                    });
            } 
            // Otherwise: just launch the client.
            else
            {
                _log.Info($"Launching the client due to notification action");
                // The returned task is not awaited, so start-up failures do not reach this method.
                clientModule
                    .StartClientAsync(true);
            }

            return true;
        }
        
        private static RecordDetails GetRecordDetails(ToastArguments args)
        {
            // A missing category leaves null here, which TryParse rejects.
            args.TryGetValue(
                "category",
                out string categoryString);

            var category = ToastNotificationCategory.Unknown;
            // On a failed parse TryParse sets category to the enum default, overwriting the
            // Unknown set above.
            Enum.TryParse(
                categoryString,
                out category);

            return new RecordDetails
            {
                GenericNotificationDetails = new GenericNotificationDetails
                {
                    ToastNotificationCategory = category
                }
            };
        }
    }
}

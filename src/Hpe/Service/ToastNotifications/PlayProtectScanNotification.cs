/*
 * Turns Play Protect scan results raised by the emulator module into security toast notifications
 * and records metrics for them. Activating the scope subscribes the handler to the emulator event
 * and invalidating it unsubscribes, so results are only handled while the scope is active. Each
 * verdict in a result gets one of three message sets: uninstalled, disabled, or still a risk.
 * ShowPlayProtectScanVerdictNotification fills in the body placeholders, builds the toast and logs
 * a shown event only if the toast service accepted it. The explicit test interface member lets
 * tests drive the handler without raising the event.
 */
using Google.Hpe.Scoping;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Games.Service.Recorder.API;
using Google.Play.Games.Service.Resources;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Controls;


namespace Google.Hpe.Service.ToastNotifications
{
    public class PlayProtectScanNotification : Scope, IPlayProtectScanNotificationTestInterface
    {
        private readonly IEmulatorModule _emulatorModuleRef;
        private readonly IRecorderModule _recorderModule;
        private readonly AppLibrary.AndroidGameLibraryUtils _androidGameLibraryUtils;
        private readonly IToastNotificationService _toastNotificationService;

        public PlayProtectScanNotification(IToastNotificationService toastNotificationService, IEmulatorModule emulatorModuleRef, IRecorderModule recorderModule, AppLibrary.AndroidGameLibraryUtils androidGameLibraryUtils)
        {
            _toastNotificationService = Require.NotNull(toastNotificationService);
            _emulatorModuleRef = Require.NotNull(emulatorModuleRef);
            _recorderModule = Require.NotNull(recorderModule);
            _androidGameLibraryUtils = androidGameLibraryUtils;
        }

        /// <summary>
        /// Forwards to the internal handler so tests can call it through the interface instead of
        /// through the emulator event.
        /// </summary>
        void IPlayProtectScanNotificationTestInterface.OnPlayProtectScanResultReceived(object sender, AndroidUserEventArgs<Hpe.Service.V1.PlayProtectScanResult> args)
        {
            OnPlayProtectScanResultReceived(sender, args);
        }

        protected override void OnActive()
        {
            // OnInvalidated removes this same method group, so the subscription must be made
            // exactly once per activation for the removal to balance it.
            _emulatorModuleRef.PlayProtectScanResultReceived += OnPlayProtectScanResultReceived;
        }

        protected override void OnInvalidated()
        {
            _emulatorModuleRef.PlayProtectScanResultReceived -= OnPlayProtectScanResultReceived;
        }

        internal void OnPlayProtectScanResultReceived(object sender, AndroidUserEventArgs<Hpe.Service.V1.PlayProtectScanResult> args)
        {
            // The received event is logged once per result, before any filtering, even when every
            // verdict is then hidden.
            _recorderModule.GlobalRecorderLogger.LogInstantEvent(BattlestarEventCode.PlayProtectSuspectedGameScanResultReceived);
            foreach (var verdict in args.Data.Verdicts)
            {
                // Do not show verdict if there is a higher severity warning installed
                if (verdict.ShouldHideWarning)
                {
                    // A hidden verdict produces no toast and no shown event.
                    continue;
                }

                // Game was uninstalled
                if (!verdict.Installed)
                {
                    // Installed is checked before Enabled, so a verdict that is both uninstalled
                    // and disabled gets the uninstalled message.
                    ShowPlayProtectScanVerdictNotification(verdict, StringResources.PlayProtectGameUninstalledNotificationTitle, StringResources.PlayProtectGameUninstalledNotificationNotificationBody, BattlestarEventCode.PlayProtectGameUninstalledNotificationShown);
                }
                else if (!verdict.Enabled)
                {
                    ShowPlayProtectScanVerdictNotification(verdict, StringResources.PlayProtectGameDisabledNotificationTitle, StringResources.PlayProtectGameDisabledNotificationNotificationBody, BattlestarEventCode.PlayProtectGameDisabledNotificationShown);
                }
                else
                {
                    // Reached only when the game is installed and enabled, so the risk message
                    // applies.
                    ShowPlayProtectScanVerdictNotification(verdict, StringResources.PlayProtectGameRiskNotificationTitle, StringResources.PlayProtectGameRiskNotificationNotificationBody, BattlestarEventCode.PlayProtectGameRiskNotificationShown);
                }
            }
        }

        private void ShowPlayProtectScanVerdictNotification(Hpe.Service.V1.PlayProtectUnsafeAppVerdict verdict, string title, string body, BattlestarEventCode eventCode)
        {
            // Placeholders are replaced by plain text substitution, and any placeholder other than
            // these two stays in the body as is. The Uri constructor throws if the icon path is
            // relative or empty, which would abort handling of the remaining verdicts.
            var notification = new ToastNotification
            {
                NotificationType = ToastNotificationType.PlayProtectScanResult,
                NotificationCategory = Google.Hpe.Shared.V1.NotificationCategory.Security,
                Tag = verdict.PackageName,
                Title = title,
                Body = body.Replace("{GAME_TITLE}", verdict.LocalizedAppName).Replace("{THREAT_DESCRIPTION}", verdict.LocalizedThreatDescription),
                ImageUri = new Uri(_androidGameLibraryUtils.GetAppIconFilePath(verdict.PackageName)),
                HasDismissButton = true,
                Arguments = new List<ToastNotificationArgument>
                    {
                        new ToastNotificationArgument
                        {
                            // The package name is carried both as the toast tag and as an
                            // activation argument under this key.
                            Key = "packageName",
                            Value = verdict.PackageName
                        }
                    }
            };

            // The info log and the shown event happen only when TryShowNotification returns true;
            // a refused toast leaves only the received event behind.
            if (_toastNotificationService.TryShowNotification(notification))
            {
                _log.Info($"Play Protect scan verdict notification shown of type {verdict.ThreatClassification}");
                _recorderModule.GlobalRecorderLogger.LogInstantEvent(
                    eventCode,
                    new RecordDetails
                    {
                        PackageDetails = new PackageDetails
                        {
                            PackageName = verdict.PackageName
                        },
                        GenericNotificationDetails = new GenericNotificationDetails
                        {
                            ToastNotificationCategory = ToastNotificationCategory.Security
                        }
                    });
            }
        }

        private static readonly Logger _log = Logger.ForEnclosingType();
    }
}

/*
 * Sets up the desktop toast notification features. The constructor checks and stores its
 * dependencies, then defers setup until the phenotype flags, toast state and app library
 * controllers are available. InitializeModule builds the notification handlers, creating the
 * download-complete one only when its flag is on, hands each to Adopt, and records the current
 * Windows app notification setting. The state controller saved during initialization is also the
 * readiness signal for the debug window, which is refused until that controller is set.
 */
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Utils;
using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Service.AppSession;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Service.Resources;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Games.Service.AndroidUsers.API;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Hpe.Service.Instances;
using Google.Play.Games.Service.Recorder.API;
using System.Collections.Generic;
using System;
using Google.Protobuf.WellKnownTypes;
using static Google.Hpe.Service.ToastNotifications.Toast.Types;
using Google.Hpe.Utils.Timing;

namespace Google.Hpe.Service.ToastNotifications
{
    // <summary>
    // Implementation of IToastNotificationModule.
    // </summary>
    public class ToastNotificationModule : Module<Visible, GooglePlayGames>,
        IToastNotificationModule
    {
        // <summary>
        // Constructor.
        // </summary>
        // <param name="androidUsersModule">Android Users module.</param>
        public ToastNotificationModule(
            IToastNotificationService toastNotificationService,
            IWindowsNotificationSettingReader windowsNotificationSettingReader,
            IToastNotificationStateModule toastNotificationStateModule,
            IPhenotypeModule phenotypeModule,
            IAppLibraryModule appLibraryModule,
            IAppSessionModule appSessionModule,
            IRecorderModule recorderModule,
            IServerNotificationModule serverNotificationModule,
            IEmulatorModule emulatorModuleRef,
            IAndroidUsersModule androidUsersModule,
            AndroidGameLibraryUtils androidGameLibraryUtils,
            INotificationAttributionHelper notifAttributionHelper,
            IInstancesModule instancesModule)
        {
            // Every dependency is passed through NotNull. The state and phenotype modules below
            // are only checked, not kept, because InitializeModule receives their controllers
            // instead.
            _toastNotificationService = toastNotificationService.NotNull();
            _windowsNotificationSettingReader = windowsNotificationSettingReader.NotNull();

            toastNotificationStateModule.NotNull();
            phenotypeModule.NotNull();

            _appLibraryModule = appLibraryModule.NotNull();
            _appSessionModule = appSessionModule.NotNull();
            _recorderModule = recorderModule.NotNull();
            _serverNotificationModule = serverNotificationModule.NotNull();
            _emulatorModuleRef = emulatorModuleRef.NotNull();
            _androidUsersModule = androidUsersModule.NotNull();
            _androidGameLibraryUtils = androidGameLibraryUtils.NotNull();
            _notifAttributionHelper = notifAttributionHelper.NotNull();
            _instancesModule = instancesModule.NotNull();

            // InitializeModule runs through BlockingCall once WhenActive has these controllers.
            // Until then no notification handlers exist and _toastNotificationStateController
            // stays null.
            WhenActive(phenotypeModule.FlagsController, toastNotificationStateModule.Controller, appLibraryModule.Controller)
                .BlockingCall(InitializeModule);
        }

        // <summary>
        // Helper method to initialize Toast Notification module.
        // </summary>
        private void InitializeModule(
            IPhenotypeFlagsController phenotypeFlagsController,
            IToastNotificationStateController toastNotificationStateController)
        {
            // Storing this controller first marks the module as initialized for
            // ShowToastNotificationDebug.
            _toastNotificationStateController = toastNotificationStateController;

            // The download-complete handler is created only when this flag is set. Otherwise
            // _gameDownloadCompleteNotification stays null, while the Play Protect and Android
            // handlers below are always created.
            if (phenotypeFlagsController.Flags.AppLibraryFeature.EnableDownloadCompleteNotification)
            {
                _gameDownloadCompleteNotification = new GameDownloadCompleteNotification(_toastNotificationService,
                    _appLibraryModule, _appSessionModule, _androidGameLibraryUtils, _notifAttributionHelper,
                    _instancesModule);
                this.Adopt(_gameDownloadCompleteNotification);
            }

            _playProtectScanNotification = new PlayProtectScanNotification(_toastNotificationService,
                _emulatorModuleRef, _recorderModule, _androidGameLibraryUtils);
            this.Adopt(_playProtectScanNotification);

            // The third-party blocklist flag is split on commas into a set with no trimming. For
            // example, "a,b,a" gives {"a","b"}, "a, b" gives {"a"," b"}, and an empty flag gives a
            // set holding one empty string.
            _androidNotification = new AndroidNotification(_toastNotificationService, _emulatorModuleRef,
                _androidUsersModule, _appLibraryModule, _appSessionModule, _androidGameLibraryUtils,
                new HashSet<string>(phenotypeFlagsController.Flags.ThirdpartyNotificationsFeature
                    .ThirdpartyNotificationsBlocklist.Split(',')), _notifAttributionHelper, _instancesModule);
            this.Adopt(_androidNotification);

            var appNotificationSetting = _windowsNotificationSettingReader.AppNotificationSetting;
            // Logs the OS notification preference as a startup metric with 1 as the last argument.
            // ToastNotificationService.TryShowNotification logs the same event code with 3 on
            // every show attempt.
            _recorderModule.GlobalRecorderLogger.LogInstantEventWithDescriptorAndMetric(
                BattlestarEventCode.CANON_STARTUP_APP_NOTIFICATIONS_PREFERENCE,
                (int)appNotificationSetting, 1);
            _log.Info($"App notification setting: {appNotificationSetting}");
        }

        // <summary>
        // Displays toast notification debug window.
        // </summary>
        public void ShowToastNotificationDebug()
        {
            // The controller is null until InitializeModule has run, so early requests are logged
            // and dropped rather than opening a window without state.
            if (_toastNotificationStateController == null)
            {
                _log.Debug("Not yet ready to show debug window. Try again later.");
                return;
            }

            new ToastNotificationDebugWindow().Show(_toastNotificationService, _toastNotificationStateController,
                _serverNotificationModule);
        }

        private IToastNotificationService _toastNotificationService;
        private IWindowsNotificationSettingReader _windowsNotificationSettingReader;
        private IAppLibraryModule _appLibraryModule;
        private IAppSessionModule _appSessionModule;
        private IRecorderModule _recorderModule;
        private IServerNotificationModule _serverNotificationModule;
        /// <summary>
        /// Null when the download-complete flag was off during initialization.
        /// </summary>
        private GameDownloadCompleteNotification _gameDownloadCompleteNotification;
        private PlayProtectScanNotification _playProtectScanNotification;
        private AndroidNotification _androidNotification;
        private AndroidGameLibraryUtils _androidGameLibraryUtils;
        private IEmulatorModule _emulatorModuleRef;
        private IAndroidUsersModule _androidUsersModule;
        private IToastNotificationStateController _toastNotificationStateController;
        private INotificationAttributionHelper _notifAttributionHelper;
        private IInstancesModule _instancesModule;
        private static readonly Logger _log = Logger.ForEnclosingType();
    }
}

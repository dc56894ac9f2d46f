using Google.Hpe.HardwareInfo;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Service.AppSession;
using Google.Hpe.Service.AppShortcuts;
using Google.Hpe.Service.EmulatorInstaller;
using Google.Hpe.Service.Instances;
using Google.Hpe.Service.Launch;
using Google.Hpe.Service.RuntimeSettings;
using Google.Hpe.Service.SystemCompatibility;
using Google.Hpe.Service.ToastNotifications;
using Google.Hpe.Service.V1;
using Google.Play.Games.DIUtils;
using Google.Play.Games.Ipc;
using Google.Play.Games.Service.GoogleDesktopServices.Billing;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Service.UI;

namespace Google.Hpe.Service.Client
{
    public partial class ActiveInstanceClientController
    {
        /// <summary>
        /// Supplies the injected services to the private constructor; each call makes a new controller for the
        /// client process's active instance.
        /// </summary>
        public class Factory : IActiveInstanceClientControllerFactory
        {
            private readonly IAppLibraryModule _appLibraryModule;
            private readonly IAppSessionModule _appSessionModule;
            private readonly IAppShortcutsModule _appShortcutsModule;
            private readonly IDialogService _dialogService;
            private readonly IDriveInfoModule _driveInfoModule;
            private readonly IEmulatorInstallerModule _emulatorInstallerModule;
            private readonly IExitService _exitService;
            private readonly IGdsBillingController _gdsBillingController;
            private readonly IInstancesModule _instancesModule;
            private readonly IPhenotypeModule _phenotypeModule;
            private readonly IRuntimeSettingsModule _runtimeSettingsModule;
            private readonly ISystemCompatibilityModule _systemCompatibilityModule;
            private readonly IWindowsNotificationSettingReader _windowsNotificationSettingReader;
            private readonly IToastNotificationStateModule _toastNotificationStateModule;
            private readonly ILocalStateModule _localStateModule;
            private readonly IResolvable<ISystemAppLauncher> _systemAppLauncher;

            public Factory(IAppLibraryModule appLibraryModule, IAppSessionModule appSessionModule,
                IAppShortcutsModule appShortcutsModule, IDialogService dialogService, IDriveInfoModule driveInfoModule,
                IEmulatorInstallerModule emulatorInstallerModule, IExitService exitService,
                IGdsBillingController gdsBillingController, IInstancesModule instancesModule,
                IPhenotypeModule phenotypeModule, IRuntimeSettingsModule runtimeSettingsModule,
                ISystemCompatibilityModule systemCompatibilityModule,
                IWindowsNotificationSettingReader windowsNotificationSettingReader,
                IToastNotificationStateModule toastNotificationStateModule, ILocalStateModule localStateModule,
                IResolvable<ISystemAppLauncher> systemAppLauncher)
            {
                _appLibraryModule = appLibraryModule;
                _appSessionModule = appSessionModule;
                _appShortcutsModule = appShortcutsModule;
                _dialogService = dialogService;
                _driveInfoModule = driveInfoModule;
                _emulatorInstallerModule = emulatorInstallerModule;
                _exitService = exitService;
                _gdsBillingController = gdsBillingController;
                _instancesModule = instancesModule;
                _phenotypeModule = phenotypeModule;
                _runtimeSettingsModule = runtimeSettingsModule;
                _systemCompatibilityModule = systemCompatibilityModule;
                _windowsNotificationSettingReader = windowsNotificationSettingReader;
                _toastNotificationStateModule = toastNotificationStateModule;
                _localStateModule = localStateModule;
                _systemAppLauncher = systemAppLauncher;
            }

            public Scope Create(Scoped<IAuthenticatedAccountController> authenticatedAccountScope,
                IClientProcessInvalidationHelper clientProcessInvalidationHelper, IIpcDispatcher<Datagram> ipcDispatcher,
                ILibraryStatePublisher libraryStatePublisher) =>
                new ActiveInstanceClientController(_appLibraryModule, _appSessionModule, _appShortcutsModule,
                    _dialogService, _driveInfoModule, _emulatorInstallerModule, _exitService, _gdsBillingController,
                    _instancesModule, _phenotypeModule, _runtimeSettingsModule, _systemCompatibilityModule,
                    _windowsNotificationSettingReader, _toastNotificationStateModule, _localStateModule,
                    _systemAppLauncher, authenticatedAccountScope, clientProcessInvalidationHelper, ipcDispatcher,
                    libraryStatePublisher);
        }
    }
}

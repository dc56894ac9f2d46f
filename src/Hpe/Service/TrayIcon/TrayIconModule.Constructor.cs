using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using Google.Hpe.HardwareInfo;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.Adb;
using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Service.AppSession;
using Google.Hpe.Service.BsTrace;
using Google.Hpe.Service.Client;
using Google.Hpe.Service.Feedback;
using Google.Hpe.Service.HardwareInformation.PageFile;
using Google.Hpe.Service.Instances;
using Google.Hpe.Service.Internal;
using Google.Hpe.Service.KiwiEmulator.AdvancedSettings;
using Google.Hpe.Service.KiwiEmulator.DataWipeFix;
using Google.Hpe.Service.Launch;
using Google.Hpe.Service.PartnerTracking;
using Google.Hpe.Service.Runtime;
using Google.Hpe.Service.RuntimeSettings;
using Google.Hpe.Service.Security.Signals;
using Google.Hpe.Service.ToastNotifications;
using Google.Hpe.Service.UI;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.DIUtils;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Games.Service.GoogleDesktopServices;
using Google.Play.Games.Service.HardwareInfo.API;
using Google.Play.Games.Service.Identity.Api;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Service.Recorder.API;
using Google.Play.Games.Service.TrayIcon;
using Google.Play.Games.Service.UI;

namespace Google.Hpe.Service.TrayIcon
{
    /// <summary>
    /// The constructor of <see cref="TrayIconModule"/>: the modules its menu reads and acts on, and those of its
    /// base.
    /// </summary>
    public partial class TrayIconModule
    {
        public TrayIconModule(
            IAdbModule adbModule,
            IAppLibraryModule appLibraryModule,
            IResolvable<ICombinedTracingModule> combinedTracingModuleResolvable,
            IClientModule clientModule,
            IEmulatorModule emulatorModule,
            IAppSessionModule appSessionModule,
            IIdentityModule identityModule,
            IRuntimeSettingsModule runtimeSettingsModule,
            IResolvable<ISignalsIpcModule> signalsIpcModuleResolvable,
            IPartnerTrackingModule partnerTrackingModule,
            IDialogService dialogService,
            PageFileControlUiModel pageFileControlUiModel,
            IInternalUtil internalUtil,
            IAccountsModule accountsModule,
            IInstancesModule instancesModule,
            IBattlestarEnvironment battlestarEnvironment,
            IGdsDebugWindowModule gdsDebugWindowModule,
            IPhenotypeModule phenotypeModule,
            IResolvable<IRuntimeModule> runtimeModule,
            IResolvable<IToastNotificationModule> toastNotificationModule,
            IEnumerable<ITrayIconMenuItemExtension> trayIconMenuItemExtensions,
            IResolvable<IDataWipeFixUiManager> dataWipeFixUiManagerResolvable,
            FootprintControlsSettingsUiModel footprintControlsSettingsUiModel,
            ISystemComponentModelService systemComponentModelService,
            IFeedbackModule feedbackModule,
            IRecorderModule recorderModule,
            IHardwareInfoModule hardwareInfoModule,
            IVulkanLayerInfo vulkanLayerInfo,
            Dispatcher dispatcher,
            IClock clock,
            IExitService exitService,
            IAboutBoxShower aboutBoxShower) : base(
                emulatorModule,
                appSessionModule,
                runtimeSettingsModule,
                dialogService,
                systemComponentModelService,
                feedbackModule,
                recorderModule,
                hardwareInfoModule,
                (VulkanLayerInfo)vulkanLayerInfo,
                dispatcher,
                phenotypeModule,
                clock,
                exitService,
                aboutBoxShower)
        {
            _adbModule = Require.NotNull(adbModule);
            _appLibraryModule = Require.NotNull(appLibraryModule);
            _combinedTracingModuleResolvable = Require.NotNull(combinedTracingModuleResolvable);
            _clientModule = Require.NotNull(clientModule);
            _emulatorModule = emulatorModule;
            _appSessionModule = appSessionModule;
            _identityModule = Require.NotNull(identityModule);
            _runtimeSettingsModule = runtimeSettingsModule;
            _signalsIpcModuleResolvable = Require.NotNull(signalsIpcModuleResolvable);
            _partnerTrackingModule = Require.NotNull(partnerTrackingModule);
            _dialogService = dialogService;
            _pageFileControlUiModel = Require.NotNull(pageFileControlUiModel);
            _internalUtil = Require.NotNull(internalUtil);
            _accountsModule = Require.NotNull(accountsModule);
            _instancesModule = Require.NotNull(instancesModule);
            _battlestarEnvironment = Require.NotNull(battlestarEnvironment);
            _gdsDebugWindowModule = Require.NotNull(gdsDebugWindowModule);
            _phenotypeModule = phenotypeModule;
            _runtimeModule = Require.NotNull(runtimeModule);
            _toastNotificationModule = Require.NotNull(toastNotificationModule);
            _trayIconMenuItemExtensions = trayIconMenuItemExtensions.ToList();
            _dataWipeFixUiManagerResolvable = Require.NotNull(dataWipeFixUiManagerResolvable);
            _footprintControlsSettingsUiModel = Require.NotNull(footprintControlsSettingsUiModel);

            // Last, as in the developer edition's tray icon: it starts the base's work, which reads the fields above.
            OnConstructed();
        }
    }
}

/*
 * Builds the developer-edition tray icon on top of TrayIconModuleBase. The constructors hand the
 * shared services to the base and keep the sign-in, self-audit and runtime-settings modules, which
 * the overrides then use. The overrides set the icon text, build the menu and handle display-ratio
 * changes. AddMenuItems lays out the root menu, a developer-options submenu and a graphics
 * submenu. Sign-in actions go through the dev sign-in controller, and the self-audit entry depends
 * on a phenotype flag. TrySetDisplayRatioAsync sends a chosen display to the running emulator and
 * saves it in runtime settings only after the emulator accepts it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Threading;
using Google.Hpe.HardwareInfo;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.AppSession;
using Google.Hpe.Service.Dev;
using Google.Hpe.Service.Feedback;
using Google.Hpe.Service.Launch;
using Google.Hpe.Service.RuntimeSettings;
using Google.Hpe.Service.SelfAuditing;
using Google.Hpe.Service.UI;
using Google.Hpe.Service.Util;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Games.Service.HardwareInfo.API;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Service.Recorder.API;
using Google.Play.Games.Service.Resources;
using Google.Play.Games.Service.UI;

namespace Google.Hpe.Service.TrayIcon {
    /// <summary>
    /// This module represents the Dev Editions tray icon and associated behaviors.
    /// Users can sign in, sign out, and check for updates again.
    /// </summary>
    [SortedTypeDependency(
        typeof(IAppSessionModule),
        typeof(IPhenotypeModule),
        typeof(IDevSignInModule))]
    [Scope(typeof(DevEmulator))]
    public sealed class DevTrayIconModule : TrayIconModuleBase<DevEmulator> {
        private static readonly Logger _log = Logger.ForEnclosingType();

        /// <summary>
        /// Supplies the current display ratio and size while the menu is built, and receives the
        /// new values after a display change succeeds.
        /// </summary>
        private readonly IRuntimeSettingsModule _runtimeSettingsModule;

        /// <summary>
        /// GetController is called inside each click handler rather than when the menu is built, so
        /// every click goes through the controller the module holds at that moment.
        /// </summary>
        private readonly IDevSignInModule _devSignInModule;

        private readonly IDeveloperSelfAuditModule _developerSelfAuditModule;

        /// <summary>
        /// Forwards every argument unchanged to the internal constructor and adds Clock.Instance as
        /// the time source, so only the internal overload accepts a different IClock.
        /// </summary>
        public DevTrayIconModule(
            IDevSignInModule devSignInModule,
            IDeveloperSelfAuditModule developerSelfAuditModule,
            IPhenotypeModule phenotypeModule,
            IEmulatorModule emulatorModule,
            IAppSessionModule appSessionModule,
            IRuntimeSettingsModule runtimeSettingsModule,
            IDialogService dialogService,
            ISystemComponentModelService systemComponentModelService,
            IFeedbackModule feedbackModule,
            IRecorderModule recorderModule,
            IHardwareInfoModule hardwareInfoModule,
            IVulkanLayerInfo vulkanLayerInfo,
            Dispatcher dispatcher,
            IExitService exitService,
            IAboutBoxShower aboutBoxShower) : this(
                    devSignInModule,
                    developerSelfAuditModule,
                    phenotypeModule,
                    emulatorModule,
                    appSessionModule,
                    runtimeSettingsModule,
                    dialogService,
                    systemComponentModelService,
                    feedbackModule,
                    recorderModule,
                    hardwareInfoModule,
                    vulkanLayerInfo,
                    dispatcher,
                    Clock.Instance,
                    exitService,
                    aboutBoxShower) {
        }

        internal DevTrayIconModule(
            IDevSignInModule devSignInModule,
            IDeveloperSelfAuditModule developerSelfAuditModule,
            IPhenotypeModule phenotypeModule,
            IEmulatorModule emulatorModule,
            IAppSessionModule appSessionModule,
            IRuntimeSettingsModule runtimeSettingsModule,
            IDialogService dialogService,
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
                    vulkanLayerInfo as VulkanLayerInfo,
                    dispatcher,
                    phenotypeModule,
                    clock,
                    exitService,
                    aboutBoxShower) {
            // Runtime settings goes to both the base and this field; this copy is what
            // AddMenuItems and TrySetDisplayRatioAsync read and write.
            _runtimeSettingsModule = Require.NotNull(runtimeSettingsModule);
            _devSignInModule = Require.NotNull(devSignInModule);
            _developerSelfAuditModule = Require.NotNull(developerSelfAuditModule);

            // Runs last, after all three fields are assigned, because the overrides in this class
            // read those fields.
            OnConstructed();
        }

        protected override void InitializeFromMainThread() {
            // Base setup runs first and the icon text is set afterwards, so the developer-edition
            // name is the text that remains.
            base.InitializeFromMainThread();
            NotifyIcon.Text = StringResources.DeveloperEditionName;
        }

        protected override void AddMenuItems(
                IMenuItemCollection menuRoot,
                IPhenotypeFlagsController phenotypeFlagsController) {
            // Launching always goes through the sign-in controller, so starting the emulator from
            // the tray includes the sign-in step.
            CreateLaunchEmulatorMenuItem(() => _devSignInModule.GetController().LaunchEmulatorWithSignIn());
            CreateAndAddMenuItem(menuRoot, TrayIconMenuItem.SendFeedback.Name, LaunchFeedback);

            // Submenu filled below in this order: display-ratio heading and choices, separator,
            // mouse-input-mode heading and two modes, separator, force sign-out.
            IMenuItem developerOptionsMenu = CreateAndAddMenuItem(
                menuRoot,
                TrayIconMenuItem.DeveloperOptionsMenu.Name,
                enabled: true);
            // Created with enabled false, this item serves only as a heading for the choices that
            // follow; the mouse-input-mode heading uses the same pattern.
            CreateAndAddMenuItem(
                developerOptionsMenu, TrayIconMenuItem.DisplayRatioHeader.Name, enabled: false);
            // The current ratio and size are read once while the menu is built and passed to the
            // base helper, together with an empty string and the submenu to fill.
            AddDisplayRatioMenuItems(_runtimeSettingsModule.DisplayRatio,
                                     _runtimeSettingsModule.DisplaySize,
                                     string.Empty,
                                     developerOptionsMenu);
            developerOptionsMenu.AddSeparator();
            CreateAndAddMenuItem(
                developerOptionsMenu, TrayIconMenuItem.MouseInputModeHeader.Name, enabled: false);
            AddTouchscreenMouseInputModeMenuItem(developerOptionsMenu);
            AddKiwiMouseInputModeMenuItem(developerOptionsMenu);
            developerOptionsMenu.AddSeparator();
            // Instead of leaving the user signed out, this signs out and then starts a new sign-in
            // through the controller.
            CreateAndAddMenuItem(
                developerOptionsMenu, TrayIconMenuItem.ForceSignOut.Name,
                () => _devSignInModule.GetController().SignOutAndSignIn());
            // Goes on the root menu, not in developer options, and only when the flag checked
            // inside allows it.
            AddDeveloperSelfAuditMenuItem(menuRoot, phenotypeFlagsController);
            CreateAndAddMenuItem(menuRoot, TrayIconMenuItem.ThirdPartyLicenses.Name, ShowLicenses);

            // Graphics settings menu
            IMenuItem graphicsMenu = CreateAndAddMenuItem(
                menuRoot, TrayIconMenuItem.GraphicsSettings.Name, enabled: true);
            // Each of the four base helpers adds its own group of items to the graphics submenu,
            // in this order.
            AddVulkanDeviceOverrideItems(graphicsMenu);
            AddVulkanInstanceLayerItems(graphicsMenu);
            AddGraphicsStackRefreshRateOverrideItems(graphicsMenu);
            AddGraphicsStackOverrideItems(graphicsMenu);

            // Update and exit app menu
            CreateCheckForUpdatesMenuItem();
            CreateExitAppMenuItem();
        }

        private void AddDeveloperSelfAuditMenuItem(IMenuItemCollection menuRoot,
            IPhenotypeFlagsController phenotypeFlagsController) {
            // The flag is checked once, while the menu is built; when it is off, no self-audit
            // item is created at all, rather than a disabled one.
            if (!phenotypeFlagsController.Flags.DevEditionFeature.EnableSelfAudit) {
                return;
            }

            CreateAndAddMenuItem(
                menuRoot, TrayIconMenuItem.SelfAudit.Name, _developerSelfAuditModule.ShowSelfAuditWindow);
        }

        /// <summary>
        /// Any exception other than ScopeInvalidatedException is not caught here and reaches the
        /// caller, with runtime settings left unchanged.
        /// </summary>
        protected override async Task TrySetDisplayRatioAsync(
                string packageName, AndroidDisplay androidDisplay) {
            try {
                // WhenActive runs the lambda against the scoped controller and passes a
                // cancellation token, which WaitAsync observes on both requests.
                Scoped<IEmulatorSurfaceRequestsController> controllerScope =
                    await GetEmulatorSurfaceRequestsScopeAsync();
                await WhenActive(controllerScope).AsyncCall(async (c, ct) => {
                    // Update the device, then the window
                    await c.SetAndroidDisplayAsync(new SetAndroidDisplayRequest {
                        DisplaySettings = new AndroidDisplaySettings { DisplaySize = androidDisplay.DisplaySize }
                    }).WaitAsync(ct);
                    // Starts only after SetAndroidDisplayAsync completes, and sends the ratio
                    // along with the same DisplaySize that was just given to the device.
                    await c.ShowWindowAsync(new ShowWindowRequest {
                        DisplayRatio = androidDisplay.DisplayRatio,
                        GuestDisplaySize = androidDisplay.DisplaySize
                    }).WaitAsync(ct);
                });

                // Only update the runtime settings after the device has accepted the new display.
                _runtimeSettingsModule.DisplayRatio =
                    androidDisplay.DisplayRatio.ToSurfaceDisplayRatio();
                // The ratio is stored after conversion by ToSurfaceDisplayRatio and the size is
                // stored as is; if either emulator call threw, neither value is written.
                _runtimeSettingsModule.DisplaySize = androidDisplay.DisplaySize;
            } catch (ScopeInvalidatedException e) when (!e.WasActive) {
                // Ok to fail this request if the emulator isn't running.
                _log.Warn($"unable to set display ratio as emulator is not runnable.");
            } catch (ScopeInvalidatedException) {
                // Reached when the scope was active but was invalidated during the call, so one of
                // the requests may already have taken effect while runtime settings were not
                // updated.
                _log.Error(
                    $"while setting display ratio, emulator became no longer runnable; request likely",
                    $"failed and tray icon menu may be inconsistent.");
            }
        }

        private static void ShowLicenses() {
            // Resolved against the process's current working directory, not the executable's
            // folder: a working directory of C:\App\bin gives C:\App\bin\..\licenses, which is
            // C:\App\licenses.
            string licensePath = Path.Combine(Environment.CurrentDirectory, @"..\licenses");
            if (Directory.Exists(licensePath)) {
                // UseShellExecute has the shell open the directory itself, since a directory
                // cannot be started as a program.
                Process.Start(new ProcessStartInfo(licensePath) { UseShellExecute = true });
            } else {
                _log.Error($"license directory not found. {licensePath}");
            }
        }
    }
}

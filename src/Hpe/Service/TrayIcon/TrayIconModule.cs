/*
 * Builds the tray icon's context menu and carries out the actions its entries trigger. Once the
 * app library controller and the identity controller are both active, three observer loops run
 * side by side. One follows the foreground instance and its gamer tag, one follows the active app
 * sessions, and one follows the app library. Each loop stores what it sees in fields and can ask
 * the base class to rebuild the menu. AddMenuItems reads those fields, along with phenotype flags
 * and environment settings, to decide which entries appear. Many menu actions run through
 * WhenActive, so they act on a controller only while it is available.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Scoping.Multimoduling;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.Adb;
using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Service.AppSession;
using Google.Hpe.Service.AppSession.EmulatorSurface;
using Google.Hpe.Service.BsTrace;
using Google.Hpe.Service.Client;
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
using Google.Hpe.Service.Util;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Play.Games.DIUtils;
using Google.Play.Games.Logging;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.AndroidUsers.API;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Games.Service.GoogleDesktopServices;
using Google.Play.Games.Service.GoogleDesktopServices.Identity;
using Google.Play.Games.Service.Identity.Api;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Service.Resources;
using Google.Play.Games.Service.TrayIcon;
using Google.Play.Games.Service.UI;

namespace Google.Hpe.Service.TrayIcon
{
    public partial class TrayIconModule : TrayIconModuleBase<BssStages.GooglePlayGames>, ITrayIconModule, ITrayIconModuleTestInterface
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly IAdbModule _adbModule;
        private readonly IAppLibraryModule _appLibraryModule;
        /// <summary>
        /// Held as a resolvable and resolved only when a tracing entry is clicked, through
        /// Modules.TryResolve in StartBsTracingAsync and StopBsTracingAsync.
        /// </summary>
        private readonly IResolvable<ICombinedTracingModule> _combinedTracingModuleResolvable;
        private readonly IClientModule _clientModule;
        private readonly IEmulatorModule _emulatorModule;
        private readonly IAppSessionModule _appSessionModule;
        private readonly IIdentityModule _identityModule;
        private readonly IRuntimeSettingsModule _runtimeSettingsModule;
        /// <summary>
        /// Resolved at call time in CollectSignalsAsync rather than when the module is built.
        /// </summary>
        private readonly IResolvable<ISignalsIpcModule> _signalsIpcModuleResolvable;
        private readonly IPartnerTrackingModule _partnerTrackingModule;
        private readonly IDialogService _dialogService;
        private readonly PageFileControlUiModel _pageFileControlUiModel;
        private readonly IInternalUtil _internalUtil;
        private readonly IAccountsModule _accountsModule;
        private readonly IInstancesModule _instancesModule;
        private readonly IBattlestarEnvironment _battlestarEnvironment;
        private readonly IGdsDebugWindowModule _gdsDebugWindowModule;
        private readonly IPhenotypeModule _phenotypeModule;
        private readonly IResolvable<IRuntimeModule> _runtimeModule;
        private readonly IResolvable<IToastNotificationModule> _toastNotificationModule;
        private readonly List<ITrayIconMenuItemExtension> _trayIconMenuItemExtensions;

        /// <summary>
        /// Resolved each time one of the data wipe dialogs is shown.
        /// </summary>
        private readonly IResolvable<IDataWipeFixUiManager> _dataWipeFixUiManagerResolvable;
        private readonly FootprintControlsSettingsUiModel _footprintControlsSettingsUiModel;

        #region constants

        /// <summary>
        /// Caps the recent-apps section at the top of the menu. For example, with five launched
        /// games only the three with the newest last-launch times appear.
        /// </summary>
        private const int MaxRecentlyLaunchedApps = 3;

        #endregion constants

        #region private members

        /// <summary>
        /// The null-forgiving initializer means LaunchApp and InitiateInstallAppDialog rely on
        /// OperateModuleAsync having assigned the active controller before they run.
        /// </summary>
        private IAppLibraryController _appLibraryController = null!;
        /// <summary>
        /// The recent-app entries from the last refresh. RefreshLatestLaunchedApps compares the new
        /// list against this one, so the menu is rebuilt only when content or order changes.
        /// </summary>
        private List<AppMenuItem> _latestLaunchedApps = new List<AppMenuItem>();
        /// <summary>
        /// Holds only the sessions that were active at the last session-state change. It feeds the
        /// display ratio submenu and the test interface.
        /// </summary>
        private List<AppSessionState> _latestActiveSessionStates = new List<AppSessionState>();
        /// <summary>
        /// Stays null until the identity controller is active. Until then ShowGdsIdentityDebug does
        /// nothing.
        /// </summary>
        private GdsIdentityDebugWindow.Factory? _gdsIdentityWindowFactory;
        /// <summary>
        /// Last foreground instance seen by ObserveInstanceStateAsync. It decides which app library
        /// the recent-apps list, launches and GetForegroundAppLibraryId use.
        /// </summary>
        private InstanceId? _foregroundInstanceId;
        /// <summary>
        /// Gamer tag of the foreground instance. When it is non-empty, it heads the menu.
        /// </summary>
        private string? _foregroundGamerTag;

        #endregion private members

        /// <summary>
        /// Hands tests the live list object. A later session change replaces the field, so a
        /// reference taken earlier keeps the old list.
        /// </summary>
        List<AppSessionState> ITrayIconModuleTestInterface.AppSessions => _latestActiveSessionStates;


        /// <summary>
        /// Waits until both the app library controller and the identity controller are active, then
        /// runs the observers with them. The callback works with the token that AsyncCall gives it.
        /// </summary>
        protected override async Task OperateModuleAsync(CancellationToken ct)
        {
            await WhenActive(
                _appLibraryModule.Controller, _identityModule.IdentityController).AsyncCall(
                (a, i, ct) => OperateModuleAsync(a, i, ct));
        }


        private Task OperateModuleAsync(
            IAppLibraryController appLibraryController,
            IIdentityController identityController,
            CancellationToken ct)
        {
            // Stored before the observers start, so any menu the observers rebuild can already
            // launch and install apps through this controller.
            _appLibraryController = appLibraryController;
            // The factory needs the active identity controller, so it can only be created here.
            _gdsIdentityWindowFactory = new GdsIdentityDebugWindow.Factory(identityController);

            // Runs the three loops concurrently. Both the instance loop and the library loop write
            // _latestLaunchedApps through RefreshLatestLaunchedApps, so the list reflects
            // whichever of the two ran last.
            return Tasks.WhenAllCompletedOrAnyFaulted(
                ObserveInstanceStateAsync(ct),
                ObserveAppSessionModuleStateAsync(ct),
                ObserveAppLibraryModuleStateAsync(ct));
        }

        /// <summary>
        /// Reduces the whole instances state to the foreground id and its gamer tag. With no
        /// foreground instance both stay null. The tag is also null when the instance has no player
        /// info. The indexer assumes the foreground id is a key in Instances.
        /// </summary>
        private ForegroundInstanceInfo GetForegroundInstanceInfo(InstancesModuleState instancesModuleState)
        {
            var foregroundInstanceInfo = new ForegroundInstanceInfo();
            var instanceId = instancesModuleState.ForegroundInstanceId;
            if (instanceId is not null)
            {
                foregroundInstanceInfo.InstanceId = instanceId;
                foregroundInstanceInfo.InstanceGamerTag =
                    instancesModuleState.Instances[instanceId].Associations.PgsPlayerInfo?.GamerTag;
            }

            return foregroundInstanceInfo;
        }

        private async Task ObserveInstanceStateAsync(CancellationToken ct)
        {
            // The projected value is a record struct, so two snapshots with the same id and tag
            // compare equal by value.
            await foreach (ForegroundInstanceInfo foregroundInstanceInfo in _instancesModule.ObservableState.LatestChangesOfAsync(
                               GetForegroundInstanceInfo, ct))
            {
                var (instanceId, instanceGamerTag) = foregroundInstanceInfo;

                // A new foreground instance means a different app library, so the recent apps are
                // recomputed from the current library state. The tag is stored first so that any
                // rebuild triggered by that call shows it. The rebuild only happens if the list
                // actually differs.
                if (_foregroundInstanceId != instanceId)
                {
                    _foregroundInstanceId = instanceId;
                    _foregroundGamerTag = instanceGamerTag;

                    RefreshLatestLaunchedApps(
                        await _appLibraryModule.ObservableAppLibraryModuleState.GetCurrentStateAsync(ct));
                }
                else if (_foregroundGamerTag != instanceGamerTag)
                {
                    // Same instance with a new gamer tag: the recent apps are still valid, so only
                    // a rebuild is needed to show the new tag.
                    _foregroundGamerTag = instanceGamerTag;
                    RebuildMenu();
                }
            }
        }

        private async Task ObserveAppSessionModuleStateAsync(CancellationToken ct)
        {
            // Projects each state to its sessions and keeps the second element of each yielded
            // pair as the current sessions.
            await foreach (var (_, curSessions) in _appSessionModule.ObservableAppSessionModuleState.LatestChangesOfAsync(
                               appSessionModuleState => appSessionModuleState.AppSessions(), ct))
            {
                // Runs for every yielded change, and each one ends in a rebuild.
                RefreshDisplaySettingsForSessions(curSessions);
            }
        }

        private async Task ObserveAppLibraryModuleStateAsync(CancellationToken ct)
        {
            await foreach (AppLibraryModuleState appLibraryModuleState in _appLibraryModule.ObservableAppLibraryModuleState
                               .LatestChangesAsync(ct))
            {
                // Each new library state recomputes the recent apps against the foreground
                // instance known at that moment.
                RefreshLatestLaunchedApps(appLibraryModuleState);
            }
        }

        protected override void InitializeFromMainThread()
        {
            // The base setup runs first, so NotifyIcon is ready to configure below.
            base.InitializeFromMainThread();

            // The fallback keeps the tooltip text non-null when the resource is missing.
            NotifyIcon.Text = StringResources.ApplicationName ?? "";

            // Added to allow launching the client(Play games windows app) by double clicking on system tray icon.
            NotifyIcon.DoubleClick += (_, _) =>
            {
                // Fire-and-forget, so the event handler returns at once instead of waiting for the
                // client to start.
                _ = LaunchClientAsync();
                UpdateUserActivityTimestamp();
            };
        }

        /// <summary>
        /// Returns null in three cases: the instances state isn't available yet, no instance
        /// matches _foregroundInstanceId, or the matching instance has no associations or library.
        /// When nothing matches, FirstOrDefault yields a default key-value pair whose Value is
        /// null, and the null-conditional chain turns that into null.
        /// </summary>
        private AppLibraryId? GetForegroundAppLibraryId()
        {
            if (!_instancesModule.ObservableState.TryGetCurrentState(out var instancesModuleState))
            {
                return null;
            }

            var appLibraryId = instancesModuleState.Instances
                .FirstOrDefault(i => i.Key.Equals(_foregroundInstanceId))
                .Value?.Associations?.AppLibraryId;

            return appLibraryId;
        }

        /// <summary>
        /// Both miss cases return an empty library state instead of null, so callers can enumerate
        /// AndroidGames without checking.
        /// </summary>
        private AndroidGameLibraryState GetForegroundLibraryState(AppLibraryModuleState appLibraryModuleState)
        {
            var appLibraryId = GetForegroundAppLibraryId();
            if (appLibraryId is null)
            {
                return new AndroidGameLibraryState();
            }

            if (!appLibraryModuleState.AndroidGameLibraries.TryGetValue(appLibraryId, out var libraryState))
            {
                _log.Info($"{appLibraryId} doesn't exist in the state cache.");
                return new AndroidGameLibraryState();
            }

            return libraryState;
        }

        private void RefreshLatestLaunchedApps(AppLibraryModuleState appLibraryModuleState)
        {
            // Keeps installed, non-system apps with a positive last-launch time, newest first,
            // capped at MaxRecentlyLaunchedApps. Example: times 500, 900, 0 and 700 give 900, 700,
            // 500. The app with 0, or one without InstalledApp, fails the comparison because a
            // null-lifted comparison is false, and is dropped.
            var curAppMenuItems = GetForegroundLibraryState(appLibraryModuleState).AndroidGames.Values
                .Where(app => app.InstalledApp?.LastLaunchedTimestampMs > 0 &&
                              !app.InstalledApp.IsSystemApp)
                .OrderByDescending(app => app.InstalledApp.LastLaunchedTimestampMs)
                .Take(MaxRecentlyLaunchedApps)
                .Select(app => new AppMenuItem(app.GetTitle(), app.PackageName))
                .ToList();

            // AppMenuItem has value equality, so SequenceEqual compares title and package pair by
            // pair. A reorder alone therefore counts as a change.
            var modified = !curAppMenuItems.SequenceEqual(_latestLaunchedApps);
            // Assigned even when unchanged, so the field always holds the latest computed list.
            _latestLaunchedApps = curAppMenuItems;
            if (modified)
            {
                RebuildMenu();
            }
        }

        private void RefreshDisplaySettingsForSessions(IEnumerable<AppSessionState> curSessions)
        {
            // Unlike RefreshLatestLaunchedApps, this rebuilds unconditionally, so every session
            // change reaches the display ratio submenu.
            _latestActiveSessionStates = curSessions
                .Where(x => x.IsActive())
                .ToList();
            RebuildMenu();
        }

        /// <summary>
        /// Value equality on both fields is what lets RefreshLatestLaunchedApps detect changes with
        /// SequenceEqual.
        /// </summary>
        private readonly record struct AppMenuItem(string Title, string PackageName);

        /// <summary>
        /// The positional form lets ObserveInstanceStateAsync deconstruct it into id and tag.
        /// </summary>
        private record struct ForegroundInstanceInfo(InstanceId? InstanceId, string? InstanceGamerTag);

        /// <summary>
        /// Called by the base class to fill the menu. It reads only the fields the observers keep
        /// current, plus flags and environment, so each rebuild reflects the latest state. Groups
        /// appear in this order: gamer tag, recent apps, navigation, refresh rate overrides,
        /// developer options, internal settings, flags debug, display ratio, feedback, then updates
        /// and exit.
        /// </summary>
        protected override void AddMenuItems(
            IMenuItemCollection menuRoot, IPhenotypeFlagsController phenotypeFlagsController)
        {
            // Appears only when a foreground instance has a non-empty gamer tag, and is followed
            // by its own separator.
            if (!string.IsNullOrEmpty(_foregroundGamerTag))
            {
                CreateAndAddMenuItem(menuRoot, _foregroundGamerTag);
                menuRoot.AddSeparator();
            }

            if (_latestLaunchedApps.Count > 0)
            {
                // Each lambda captures its own appMenuItem, because a C# foreach variable is new
                // on every iteration. Each entry therefore launches its own package.
                foreach (var appMenuItem in _latestLaunchedApps)
                {
                    CreateAndAddMenuItem(
                        menuRoot, appMenuItem.Title, () => LaunchApp(appMenuItem.PackageName));
                }

                // Only added when at least one recent app was listed, so no double separator
                // appears.
                menuRoot.AddSeparator();
            }

            CreateAndAddMenuItem(
                menuRoot, TrayIconMenuItem.Home.Name, NavigateToHomePage);
            CreateAndAddMenuItem(
                menuRoot, TrayIconMenuItem.Library.Name, NavigateToLibraryPage);
            CreateAndAddMenuItem(
                menuRoot, TrayIconMenuItem.Settings.Name, NavigateToSettingsPage);
            menuRoot.AddSeparator();

            // Graphics Stack Refresh Rate Override items.
            AddGraphicsStackRefreshRateOverrideItems();

            // Start DEVELOPER OPTIONS menu items.
            if (phenotypeFlagsController.Flags.DeveloperModeFeature.EnableDevmodeSideloading)
            {
                AddProdDeveloperOptionsMenuItems(menuRoot);
            }

            // Records whether the flags debug submenu was placed inside internal settings, so it
            // isn't added a second time at the root.
            var isFlightMenuVisible = false;
            var isDebugMenuVisible = false;
            // Internal settings show when the environment reports them on, or when the additional
            // settings environment variable parses as true.
            var isInternalSettingsVisible = _battlestarEnvironment.IsInternalSettingsOn || AdditionalSettingsIsEnabled();
            if (isInternalSettingsVisible)
            {
                // INTERNAL SETTINGS menu
                var moreSettingsMenuItem =
                    CreateAndAddMenuItem(menuRoot, TrayIconMenuItem.InternalSettings.Name);

                CreateAndAddMenuItem(moreSettingsMenuItem, TrayIconMenuItem.EditSettings.Name, EditSettings);

                // The page file entry needs the feature flag, a known PageFileState and a page
                // file that isn't automatically managed. The null check runs before the property
                // read, so the read is safe.
                if (phenotypeFlagsController.Flags.PerformanceCenterFeature.EnablePagefileControl
                    && PageFileState is not null
                    && !PageFileState.IsAutomaticManagedPageFile)
                {
                    // The dialog receives ModuleShutdownToken, which ties it to the module's
                    // lifetime instead of to the click.
                    CreateAndAddMenuItem(moreSettingsMenuItem, TrayIconMenuItem.PageFileSetting.Name,
                        () => _pageFileControlUiModel.ShowPageFileSettingDialogAsync(ModuleShutdownToken));
                }

                CreateAndAddMenuItem(moreSettingsMenuItem, TrayIconMenuItem.ShowBuildInfo.Name, ShowBuildInfo);

                CreateAndAddMenuItem(moreSettingsMenuItem, TrayIconMenuItem.StartBsTracing.Name,
                    StartBsTracingAsync);
                CreateAndAddMenuItem(moreSettingsMenuItem, TrayIconMenuItem.StopBsTracing.Name,
                    StopBsTracingAsync);

                // Needs both the feature flag and support reported by the footprint controls
                // model.
                if (phenotypeFlagsController.Flags.PerformanceCenterFeature.EnableFootprintControl &&
                    _footprintControlsSettingsUiModel.IsFootprintControlSupported())
                {
                    CreateAndAddMenuItem(moreSettingsMenuItem, TrayIconMenuItem.FootprintControls.Name,
                        ShowFootprintControlsDialogAsync);
                }

                CreateAndAddMenuItem(moreSettingsMenuItem, TrayIconMenuItem.ShowNotificationDebug.Name,
                    ShowNotificationDebug);

                // The submenu title is a literal rather than a TrayIconMenuItem name.
                var playGamesServicesMenu = CreateAndAddMenuItem(moreSettingsMenuItem, "Play Games Services");
                CreateAndAddMenuItem(playGamesServicesMenu, TrayIconMenuItem.ShowGdsDebug.Name, ShowGdsDebug);
                CreateAndAddMenuItem(playGamesServicesMenu, TrayIconMenuItem.ShowGdsIdentityDebug.Name,
                    ShowGdsIdentityDebug);

                // GRAPHICS SETTINGS
                var graphicsSettingsMenuItem =
                    CreateAndAddMenuItem(moreSettingsMenuItem, TrayIconMenuItem.GraphicsSettings.Name);

                AddGraphicsStackOverrideItems(graphicsSettingsMenuItem);
                AddVulkanDeviceOverrideItems(graphicsSettingsMenuItem);
                AddVulkanInstanceLayerItems(graphicsSettingsMenuItem);

                // Tester settings place the flags debug submenu here and set the flag that stops
                // the root copy below.
                if (phenotypeFlagsController.Flags.InternalSettingsFeature.EnableTesterSettings)
                {
                    AddExperimentFlagsDebugItems(moreSettingsMenuItem);
                    isFlightMenuVisible = true;
                }

                menuRoot.AddSeparator();
            }

            // experiment flags menu item outside internal settings
            // in case where it is not already added inside internal settings
            if (!isFlightMenuVisible)
            {
                // Outside internal settings, the flags debug entry appears only when the process
                // was started with phenotype overrides.
                if (_phenotypeModule.WasLaunchedWithOverrides)
                {
                    AddExperimentFlagsDebugItems(menuRoot);
                }
            }

            // Add display ratio to the tray icon.
            if (!isDebugMenuVisible)
            {
                // Adds nothing when no sessions were active at the last change.
                AddDisplayRatioItems(menuRoot);
            }

            CreateAndAddMenuItem(
                menuRoot, TrayIconMenuItem.SendFeedback.Name, LaunchFeedback);

            // Update check and exit are always the last entries.
            CreateCheckForUpdatesMenuItem();
            CreateExitAppMenuItem();
        }

        private Task ShowDataWipeRecoveryDialogAsync()
        {
            // Resolved at call time and opens the recovery dialog with the default reinstall type
            // and an unknown triggering action.
            var dataWipeFixUiManager = _dataWipeFixUiManagerResolvable.Resolve();
            return dataWipeFixUiManager.ShowRecoveryDialogAsync(
                ModuleShutdownToken,
                RecoveryDialogType.ReinstallDefault,
                TriggeringUserAction.Unknown);
        }

        private async Task ShowDataWipeReinstallGamesDialogAsync()
        {
            // The installed games of the foreground instance are gathered before the dialog opens
            // and passed to it outside the repair flow.
            var appLibraryQueries = new ForegroundAppLibraryQueries(_instancesModule, _appLibraryModule);
            var installedGamesForForegroundInstance = appLibraryQueries.GetInstalledGamesForForegroundInstance();

            var dataWipeFixUiManager = _dataWipeFixUiManagerResolvable.Resolve();
            await dataWipeFixUiManager.ShowReinstallGamesDialogAsync(
                installedGamesForForegroundInstance,
                isRepairFlow: false,
                ModuleShutdownToken);
        }

        private async Task ShowFootprintControlsDialogAsync()
        {
            _log.Debug($"Showing FootprintControl dialog");

            // Needs both the emulator and phenotype controllers active. The flags snapshot is
            // checked out for the whole dialog and checked in inside finally, so it is returned
            // even if the dialog throws or is cancelled.
            await WhenActive(_emulatorModule.Controller, _phenotypeModule.Controller).AsyncCall(
                async (emulatorController, phenotypeController, ct) =>
                {
                    var checkout = phenotypeController.CheckOutFlagsSnapshot(IPhenotypeModule.SnapshotUseSite.DebugMenu);
                    try
                    {
                        await _footprintControlsSettingsUiModel.ShowFootprintControlDialogAsync(
                            emulatorController, checkout.Snapshot, ct);
                    }
                    finally
                    {
                        checkout.CheckIn();
                    }
                });
        }

        private void CreateForcePhenotypeMenuItem(IMenuItemCollection collection)
        {
            CreateAndAddMenuItem(collection, TrayIconMenuItem.ForcePhenotypeRefresh.Name, ForcePhenotypeRefreshAsync);
        }

        private void AddExperimentFlagsDebugItems(IMenuItemCollection parentMenuItem)
        {
            // The submenu title is a literal. The parent is either the internal settings menu or
            // the root.
            var debugMenuItem = CreateAndAddMenuItem(parentMenuItem, "Experiment Flags Debug");

            CreateAndAddMenuItem(
                debugMenuItem, TrayIconMenuItem.PhenotypeFlagsDebug.Name, ShowExperimentFlagsDebug);
        }

        /// <summary>
        /// Builds one submenu per active session under a shared header, using the session list
        /// captured at the last session change.
        /// </summary>
        protected void AddDisplayRatioItems(IMenuItemCollection parentMenuItem)
        {
            var curSessions = _latestActiveSessionStates;
            // Returns before the header is created, so no header appears without active sessions.
            if (curSessions.Count <= 0)
            {
                return;
            }

            var displayRatioMenu =
                CreateAndAddMenuItem(parentMenuItem, TrayIconMenuItem.DisplayRatioHeader.Name);
            foreach (var curSession in curSessions)
            {
                // Every hop is null-conditional, so a session without surface state or guest
                // display settings yields a null size and is skipped.
                var (displaySize, curDisplayRatio) =
                    (curSession?.SurfaceState?.GuestDisplaySettings?.DisplaySize,
                        curSession?.SurfaceState?.DisplayRatio);
                if (displaySize is null)
                {
                    continue;
                }

                var appTitleDisplayRatio = CreateAndAddMenuItem(displayRatioMenu, curSession.Title);
                // A session with a size but no stored ratio falls back to Default, so
                // AddDisplayRatioMenuItems always receives a ratio.
                var displayRatio = curDisplayRatio ?? KiwiVmDisplayState.Types.DisplayRatio.Default;
                var packageName = curSession.PackageName;
                AddDisplayRatioMenuItems(displayRatio, displaySize, packageName, appTitleDisplayRatio);
            }
        }

        /// <summary>
        /// Applies a chosen ratio for the system user. It first sets the guest display size, then
        /// shows the window with the ratio and that same size. Each request waits with the token of
        /// the surface-ready scope.
        /// </summary>
        protected override async Task TrySetDisplayRatioAsync(string packageName, AndroidDisplay androidDisplay)
        {
            var surfaceController = _appSessionModule.GetSurfaceController(packageName, AndroidUsersConstants.SystemUserToken);
            try
            {
                await WhenActive(surfaceController.GetSurfaceReadyController()).AsyncCall(
                    async (x, ct) =>
                    {
                        await x.SetAndroidDisplayAsync(new SetAndroidDisplayRequest
                        {
                            DisplaySettings = new AndroidDisplaySettings
                            {
                                DisplaySize = androidDisplay.DisplaySize
                            }
                        }).WaitAsync(ct);

                        await x.ShowAsync(new ShowWindowRequest
                        {
                            DisplayRatio = androidDisplay.DisplayRatio,
                            GuestDisplaySize = androidDisplay.DisplaySize
                        }).WaitAsync(ct);
                    });
            }
            catch (ScopeInvalidatedException e) when (!e.WasActive)
            {
                // This branch covers a scope that never became active, meaning the emulator
                // couldn't run, so only a warning is logged.
                _log.Warn($"unable to set display ratio as emulator is not runnable.");
            }
            catch (ScopeInvalidatedException)
            {
                // This branch covers a scope that was active and then ended mid-request. It is
                // logged as an error because the menu may no longer match the display.
                _log.Error($"while setting display ratio, game was no longer available; request likely",
                    $"failed and tray icon menu may be inconsistent.");
            }
        }

        private static bool AdditionalSettingsIsEnabled()
        {
            try
            {
                // Convert.ToBoolean on a string accepts only true or false, ignoring case, and
                // returns false for null. Any other text, such as "1", throws FormatException,
                // which the catch turns into false.
                return Convert.ToBoolean(Environment.GetEnvironmentVariable("GOOGLE_PLAY_GAMES_ENABLE_ADDITIONAL_SETTINGS"));
            }
            catch
            {
                return false;
            }
        }

        public void NavigateToHomePage()
        {
            // The home page is reached by the "home" deep-link slug on the client.
            OpenDeepLinkSlug("home");
        }

        public void NavigateToLibraryPage()
        {
            OpenDeepLinkSlug("library");
        }

        /// <summary>
        /// Settings go through a dedicated client call rather than a slug. The task isn't awaited,
        /// so the click returns at once.
        /// </summary>
        public void NavigateToSettingsPage()
        {
            WhenActive(_clientModule.GetClientController()).AsyncCall(
                (c, _) => c.LaunchSettingsAsync());
        }

        private void OpenDeepLinkSlug(string deepLinkSlug)
        {
            // Fire-and-forget. The action runs only if the client controller becomes active.
            WhenActive(_clientModule.GetClientController()).AsyncCall(
                (c, _) => c.OpenDeepLinkSlugAsync(deepLinkSlug));
        }

        private void EditSettings()
        {
            // Opens the app's configuration file in notepad.exe. When the environment reports an
            // installed build, it runs elevated through the runas verb, which requires
            // UseShellExecute.
            var process = new Process();
            process.StartInfo.FileName = "notepad.exe";

            if (_battlestarEnvironment.IsInstalled)
            {
                process.StartInfo.UseShellExecute = true;
                process.StartInfo.Verb = "runas";
            }

            // ConfigurationUserLevel.None selects the application-wide config file rather than a
            // per-user one.
            process.StartInfo.Arguments = System.Configuration.ConfigurationManager
                .OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.None).FilePath;

            // Exited only fires when EnableRaisingEvents is set, and it is set before Start. When
            // the editor closes, a dialog says a restart is needed.
            process.EnableRaisingEvents = true;
            process.Exited += async (a, b) => await _dialogService.ShowThemedDialogAsync(
                new DialogModel
                {
                    Header = "Restart needed",
                    Body = "A full restart is needed to apply any changes made to settings.",
                    PrimaryAction = StringResources.GenericYesButtonText
                }, CancellationToken.None);
            process.Start();
        }

        private void ShowBuildInfo()
        {
            _partnerTrackingModule.ShowBuildInfo();
        }

        private void LaunchApp(string packageName)
        {
            // If the foreground library lists the package with an update requested or in progress,
            // the client opens its details page instead of launching it. A missing library state
            // or package falls through to the normal launch.
            if (_appLibraryModule.ObservableAppLibraryModuleState.TryGetCurrentState(
                out var appLibraryModuleState) &&
                GetForegroundLibraryState(appLibraryModuleState).AndroidGames
                    .TryGetValue(packageName, out var singleApp) &&
                singleApp.InstalledApp?.IsUpdateRequestedOrUpdating() == true)
            {
                WhenActive(_clientModule.GetClientController()).AsyncCall(
                    (c, _) => c.OpenDeepLinkDetailsPageAsync(packageName));
                return;
            }

            LaunchApp(packageName, GetForegroundAppLibraryId());
        }

        private void LaunchApp(string packageName, AppLibraryId? appLibraryId)
        {
            // Launches into the foreground instance's app library with the tray icon as source.
            // The returned task is not awaited.
            _appLibraryController.LaunchAsync(new LaunchGameRequest
            {
                PackageName = packageName,
                LaunchSource = LaunchGameSource.ClientTrayIcon,
                AndroidAppLibraryId = appLibraryId!.AsExplicitString(),
            });
        }

        private Task LaunchClientAsync()
        {
            // Marked as user-requested because it comes from a double-click on the icon.
            return _clientModule.StartClientAsync(isUserRequested: true);
        }

        private async Task LaunchEmulatorAsync()
        {
            try
            {
                // Starts the emulator with its window shown.
                await WhenActive(_emulatorModule.Controller).AsyncCall(
                    (c, _) => c.StartEmulatorAsync(show: true));
            }
            catch (ScopeInvalidatedException e)
            {
                // Every ScopeInvalidatedException is caught here. Only the case where the scope
                // was never active is logged.
                if (!e.WasActive)
                {
                    _log.Info($"unable to launch emulator as it is not runnable.");
                }
            }
        }

        private async Task StartBsTracingAsync()
        {
            // Resolved at click time. When resolution fails, an error is logged and tracing does
            // not start.
            if (!Modules.TryResolve<ICombinedTracingModule, BssStages.EmulatorCompatible>(
                _combinedTracingModuleResolvable, _combinedTracingModuleResolvable, out var combinedTracingModule))
            {
                _log.Error($"Cannot start tracing");
                return;
            }

            await combinedTracingModule.StartTracingAsync();
        }

        private async Task StopBsTracingAsync()
        {
            if (!Modules.TryResolve<ICombinedTracingModule, BssStages.EmulatorCompatible>(
                _combinedTracingModuleResolvable, _combinedTracingModuleResolvable, out var combinedTracingModule))
            {
                _log.Error($"Cannot stop tracing");
                return;
            }

            // The trace is written to host.trace in the local app data directory. The dialog
            // reports success only when the result is exactly true. False or null both show the
            // failure text.
            var tracePath = Path.Combine(_battlestarEnvironment.LocalAppDataDir, "host.trace");
            var result = await combinedTracingModule.StopTracingAsync(tracePath);
            await _dialogService.ShowThemedDialogAsync(
                new DialogModel
                {
                    Body = (result is true) ? "Trace successfully stored at " + tracePath : "Trace collection failed; check logs for details.",
                    PrimaryAction = StringResources.GenericYesButtonText
                }, CancellationToken.None);
        }

        private void ShowNotificationDebug()
        {
            // Resolved each time the entry is clicked.
            _toastNotificationModule.Resolve().ShowToastNotificationDebug();
        }

        private void ShowExperimentFlagsDebug()
        {
            _phenotypeModule.ShowDebugScreen();
        }

        private void ShowGdsDebug()
        {
            _gdsDebugWindowModule.Show();
        }

        private void ShowGdsIdentityDebug()
        {
            // Does nothing until OperateModuleAsync has created the factory.
            _gdsIdentityWindowFactory?.Create();
        }

        private async Task ForcePhenotypeRefreshAsync()
        {
            // Forces the refresh only once the runtime module's scope is active.
            await _runtimeModule.Resolve().WhenActive().AsyncCall(
                (c, _) => c.ForcePhenotypeRefreshAsync()
            );
        }

        private async Task CollectSignalsAsync()
        {
            // Each collection uses a new random request id. The dialog shows JSON outputs when the
            // return code is 0, and otherwise the message with the build fingerprint.
            var res = await _signalsIpcModuleResolvable.Resolve().CollectSignalsAsync(Guid.NewGuid().ToString(), Google.Hpe.Signals.V1.RequestType.Active);

            _dialogService.ShowThemedDialogAsync(
                new DialogModel
                {
                    Header = $"Signal Collection Result: {res.ReturnCode}",
                    Body = res.ReturnCode == 0
                        ? res.GetOutputsJson()
                        : $"Message: {res.Message}\nBuildFingerprint: {ReleaseInfo.BuildInfo.Fingerprint}",
                    PrimaryAction = StringResources.GenericYesButtonText
                }, CancellationToken.None);
        }

        private void GatherPerformanceTrace()
        {
            // Runs synchronously through BlockingCall and passes no exit callback.
            _adbModule.WhenActive().BlockingCall(
                c => c.GatherPerformanceTrace(onExited: null)
            );
        }

        private void ToggleVerboseClientLogging()
        {
        }

        /**
         * Sign Out from the account risks device access. This method would remove the
         * accounts from the service. This method should only be used in the tray icon.
         * This would lead to invalidating all open client instances.
         *
         * NOTE: This method is solely for the debug purpose.
         */
        private void SignOut()
        {
            // The foreground instance scope is entered only while the instances controller is
            // active. Both levels block the caller until they finish.
            WhenActive(_instancesModule.Controller).BlockingCall(
                (instancesController) => {
                    WhenActive(instancesController.GetForegroundInstanceScope()).BlockingCall(
                        (foregroundInstanceController) => {
                            foregroundInstanceController!.AccountController.Remove(
                                signOutReason: SignOutReason.Silent
                            );
                        });
                });
        }

        /**
         * Revokes access token associated with the existing account. This is only
         * used during e2e testing to simulate the expired token use case.
         *
         * NOTE: This method is solely for the debug purpose.
         */
        private void RevokeAccessToken()
        {
            // Same nested scope pattern as SignOut, acting on the foreground instance's account.
            WhenActive(_instancesModule.Controller).BlockingCall(
                (instancesController) => {
                    WhenActive(instancesController.GetForegroundInstanceScope()).BlockingCall(
                        (foregroundInstanceController) => {
                            foregroundInstanceController!.AccountController.SilentlyRevokeAccessToken();
                        });
                });
        }

        /**
         * Revokes refresh token associated with the existing account. This is used
         * to simulate a user that has no longer offline access.
         *
         * NOTE: This method is solely for the debug purpose.
         */
        private void RevokeUserCredentials()
        {
            WhenActive(_instancesModule.Controller).BlockingCall(
                (instancesController) => {
                    WhenActive(instancesController.GetForegroundInstanceScope()).BlockingCall(
                        (foregroundInstanceController) => {
                            // The returned task is not awaited, so this returns without waiting
                            // for the revoke to finish.
                            foregroundInstanceController!.AccountController.SilentlyRevokeRefreshTokenAsync();
                        });
                });
        }

        private async Task ShowAuthStateAsync()
        {
            // Shows the account count followed by one line for each account's ToString.
            var state = await _accountsModule.AccountsState.GetCurrentStateAsync();
            var text = new System.Text.StringBuilder(
                string.Format("Total accounts: {0}\n", state.Accounts.Count));
            foreach (var account in state.Accounts.Values)
            {
                text.AppendLine(account.ToString());
            }

            await _dialogService.ShowThemedDialogAsync(
                new DialogModel
                {
                    Body = text.ToString(),
                    PrimaryAction = StringResources.GenericYesButtonText
                }, CancellationToken.None);
        }

        private void AddExternalAccount()
        {
        }

        private void InitiateLaunchAppDialog()
        {
        }

        private void InitiateOpenDetailsPageDialog()
        {
            var inputDialog =
                new InputDialog("Open a Game's details page by inputting a package name", "Package: ", "Launch")
                {
                    AcceptsReturn = false
                };
            // ShowDialog returns true only on confirmation. Cancel or close gives false or null
            // and nothing opens.
            if (inputDialog.ShowDialog() == true)
            {
                WhenActive(_clientModule.GetClientController()).AsyncCall(
                    (c, _) => c.OpenDeepLinkDetailsPageAsync(inputDialog.InputText));
            }
        }

        private void InitiateInstallAppDialog(string? email = null, string? appLibraryId = null)
        {
            // Prompts for a package only when neither an email nor a library id is given. A
            // cancelled prompt returns early.
            InputDialog? inputDialog = null;
            if (email is null && appLibraryId is null)
            {
                inputDialog =
                    new InputDialog("Install an App by inputting a package name", "Package: ", "Install")
                    {
                        AcceptsReturn = false
                    };
                if (inputDialog.ShowDialog() != true) return;
            }

            // If email and instanceId are not specified, use the foreground instance.
            // Otherwise, use the specified instance id.
            if (email is null && appLibraryId is null)
            {
                WhenActive(_instancesModule.Controller).BlockingCall(
                    (instancesController) => {
                        WhenActive(instancesController.GetForegroundInstanceScope()).BlockingCall(
                            (foregroundInstanceController) =>
                            {
                                _appLibraryController.InstallAsync(new InstallGameRequest
                                {
                                    PackageName = inputDialog!.InputText,
                                    AttemptFreePurchase = true,
                                    AccountEmail = foregroundInstanceController!.AccountController.Email,
                                    DebugRequest = true,
                                    AndroidAppLibraryId = foregroundInstanceController.AppLibraryId!.AsExplicitString(),
                                });
                            });
                    });
            }
        }

        private async Task SuspendVmAsync()
        {
        }

        private async Task ResumeVmAsync()
        {
        }
    }
}

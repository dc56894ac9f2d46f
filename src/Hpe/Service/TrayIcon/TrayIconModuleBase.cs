/*
 * Runs a tray icon and its context menu, and changes emulator and runtime settings from that menu.
 * The module starts when the phenotype flags controller becomes active. It stores the controller,
 * subscribes to flag refreshes, creates the menu and icon on the dispatcher thread, and registers
 * an exit task that hides them. Showing the icon happens once, through the eager-service start: it
 * caches GPU, Vulkan and page-file information, makes the icon visible, builds the menu and
 * watches for mouse-mode changes. The menu is rebuilt after flag refreshes, mouse-mode changes and
 * settings changes. Subclasses supply the items through AddMenuItems, using the protected builder
 * helpers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Google.Hpe.HardwareInfo;
using Google.Hpe.HardwareInfo.Vulkan;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Scoping.ScopeHost;
using Google.Hpe.Service.AppSession;
using Google.Hpe.Service.Emulator;
using Google.Hpe.Service.Feedback;
using Google.Hpe.Service.Launch;
using Google.Hpe.Service.RuntimeSettings;
using Google.Hpe.Service.UI;
using Google.Hpe.Service.Util;
using Google.Hpe.Service.V1;
using static Google.Hpe.Service.V1.App.Types;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Games.Service.HardwareInfo.API;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Service.Recorder.API;
using Google.Play.Games.Service.Resources;
using Google.Play.Games.Service.UI;
using Google.Play.Games.Utils;
using DisplayRatio = Google.Hpe.Service.V1.KiwiVmDisplayState.Types.DisplayRatio;

namespace Google.Hpe.Service.TrayIcon
{
    /// <summary>
    /// Base class for <see cref="ITrayIconModule"/>.
    /// </summary>
    /// <typeparam name="TSecondProgramStageScope">
    /// The type of the scope associated with the second stage of program lifetime.
    /// </typeparam>
    public abstract class TrayIconModuleBase<TSecondProgramStageScope> :
        Module<Visible, TSecondProgramStageScope>,
        ITrayIconModuleBaseTestInterface,
        ITrayIconModule,
        IEagerService<Visible>
        where TSecondProgramStageScope : ProgramStageScope<TSecondProgramStageScope>, new()
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly IRecorderLogger _recorderLogger;
        private readonly IEmulatorModule _emulatorModule;
        private readonly IAppSessionModule _appSessionModule;
        private readonly IRuntimeSettingsModule _runtimeSettingsModule;
        private readonly IDialogService _dialogService;
        private readonly ISystemComponentModelService _systemComponentModelService;
        private readonly IFeedbackModule _feedbackModule;
        private readonly IHardwareInfoModule _hardwareInfoModule;
        private readonly VulkanLayerInfo _vulkanLayerInfo;
        private readonly IClock _clock;
        /// <summary>
        /// Observable module state; in this class only LastUserActivityTimestampMs is written, by
        /// UpdateUserActivityTimestamp, and it is exposed read-only through
        /// ObservableTrayIconModuleState.
        /// </summary>
        private readonly MutableProtoObservable<TrayIconModuleState> _trayIconModuleState;
        /// <summary>
        /// Dispatcher that owns the tray UI; CallFromMainThreadAsync and ExecuteAsync route icon
        /// and menu work through it.
        /// </summary>
        private readonly Dispatcher _dispatcher;
        private readonly IPhenotypeModule _phenotypeModule;
        private readonly IExitService _exitService;
        private readonly IAboutBoxShower _aboutBoxShower;

        /// <summary>
        /// Null until OperateModuleBaseAsync runs. While it is null, RebuildMenu builds nothing,
        /// ExitAppAsync skips its confirmation dialog, and SetRefreshRateOverrideAsync takes the
        /// runtime-change path, because the `is true` and `is false` checks both fail on null.
        /// </summary>
        private IPhenotypeFlagsController? _phenotypeFlagsController;
        /// <summary>
        /// Created in InitializeFromMainThread; the Create...MenuItem helpers dereference it with
        /// `!`, so they may only run after initialization, which is the case when they are called
        /// from AddMenuItems.
        /// </summary>
        private IContextMenu? _contextMenu;
        /// <summary>
        /// One-shot guard claimed by CompareAndSet in ShowTrayIconInternalAsync, so the hardware
        /// queries and the show step run at most once.
        /// </summary>
        private AtomicBoolean _initialized = default!;
        /// <summary>
        /// Mouse mode the current menu was built for; ObserveMouseInputModeChangesAsync compares
        /// against it so the menu is rebuilt only when the mode actually differs.
        /// </summary>
        private MouseInputMode _mouseInputMode;
        /// <summary>
        /// Filled once before the icon becomes visible. RebuildMenu returns while the icon is
        /// hidden, so any builder that dereferences these with `!` is reached only after they are
        /// set.
        /// </summary>
        private IReadOnlyCollection<GpuAdapter>? _gpuAdapters = null;
        private VulkanSupport? _vulkanSupport = null;
        /// <summary>
        /// Task of the most recent ShowTrayIcon call, exposed to tests; a failed show leaves its
        /// exception here instead of throwing to the caller.
        /// </summary>
        private Task _showTrayIconTask = Task.CompletedTask;
        /// <summary>
        /// Completed with true once the icon is shown, or faulted with the show failure;
        /// ExecuteAsync waits on it before clicking anything.
        /// </summary>
        private readonly TaskCompletionSource<bool> _trayIconShown = new TaskCompletionSource<bool>();
        protected TrayIconModuleBase(
            IEmulatorModule emulatorModule,
            IAppSessionModule appSessionModule,
            IRuntimeSettingsModule runtimeSettingsModule,
            IDialogService dialogService,
            ISystemComponentModelService systemComponentModelService,
            IFeedbackModule feedbackModule,
            IRecorderModule recorderModule,
            IHardwareInfoModule hardwareInfoModule,
            VulkanLayerInfo vulkanLayerInfo,
            Dispatcher dispatcher,
            IPhenotypeModule phenotypeModule,
            IClock clock,
            IExitService exitService,
            IAboutBoxShower aboutBoxShower)
        {
            _emulatorModule = Require.NotNull(emulatorModule);
            _appSessionModule = Require.NotNull(appSessionModule);
            _runtimeSettingsModule = Require.NotNull(runtimeSettingsModule);
            _dialogService = Require.NotNull(dialogService);
            _systemComponentModelService = Require.NotNull(systemComponentModelService);
            _feedbackModule = Require.NotNull(feedbackModule);
            _dispatcher = Require.NotNull(dispatcher);
            _clock = Require.NotNull(clock);
            // Only the global recorder logger is kept; the recorder module itself is not stored.
            _recorderLogger = Require.NotNull(recorderModule).GlobalRecorderLogger;
            _hardwareInfoModule = Require.NotNull(hardwareInfoModule);
            _vulkanLayerInfo = Require.NotNull(vulkanLayerInfo);
            _phenotypeModule = Require.NotNull(phenotypeModule);
            // State starts as an empty message; the activity timestamp stays at its default until
            // the first menu click.
            _trayIconModuleState = new MutableProtoObservable<TrayIconModuleState>(new TrayIconModuleState());
            _exitService = Require.NotNull(exitService);
            _aboutBoxShower = Require.NotNull(aboutBoxShower);
            _mouseInputMode = default;
        }

        /// <summary>
        /// Nothing in this class starts until this is called. It hands OperateModuleBaseAsync to
        /// WhenActive on the flags controller, so the module's lifetime follows that controller and
        /// receives its cancellation token.
        /// </summary>
        protected void OnConstructed()
        {
            WhenActive(_phenotypeModule.FlagsController).AsyncCall(OperateModuleBaseAsync);
        }

        /// <summary>
        /// The controller is stored before menu creation so that the first RebuildMenu has flags to
        /// build with. The finally block removes the refresh handler however OperateModuleAsync
        /// ends, including by cancellation, but the stored controller is left in place.
        /// </summary>
        private async Task OperateModuleBaseAsync(IPhenotypeFlagsController flagsController, CancellationToken ct)
        {
            _phenotypeFlagsController = flagsController;
            // Subscribing before the menu exists is harmless, because RebuildMenu returns early
            // while _contextMenu is null.
            flagsController.OnFlagsRefreshed += OnPhenotypeFlagsRefreshed;
            try
            {
                await CallFromMainThreadAsync(InitializeFromMainThread);
                await OperateModuleAsync(ct);
            }
            finally
            {
                flagsController.OnFlagsRefreshed -= OnPhenotypeFlagsRefreshed;
            }
        }

        /// <summary>
        /// The default body waits until the token is cancelled. An override can do long-running
        /// work here; returning early ends the try block and so stops menu rebuilds on flag
        /// refresh.
        /// </summary>
        protected virtual Task OperateModuleAsync(CancellationToken ct)
        {
            return Task.Delay(Timeout.InfiniteTimeSpan, ct);
        }

        private void OnPhenotypeFlagsRefreshed(object? sender, EventArgs args) => RebuildMenu();

        /// <summary>
        /// Runs the action inline when already on the dispatcher thread; otherwise it queues the
        /// action there and awaits it. The inline path avoids queuing work behind the caller, which
        /// is already on that thread.
        /// </summary>
        private async Task CallFromMainThreadAsync(Action action)
        {
            if (_dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                await _dispatcher.InvokeAsync(action);
            }
        }

        /// <summary>
        /// Creates the menu and icon but leaves the icon hidden; it becomes visible in
        /// ShowTrayIconFromMainThread. Registering HideTrayIconAsync here ties hiding the icon to
        /// the exit service.
        /// </summary>
        protected virtual void InitializeFromMainThread()
        {
            _contextMenu = _systemComponentModelService.CreateContextMenu();
            NotifyIcon = _contextMenu.CreateNotifyIcon();
            NotifyIcon.Icon = AppIconResources.AppIcon;
            // Added only after NotifyIcon exists, although HideTrayIconFromMainThread also
            // tolerates a null menu or icon.
            _exitService.AddExitTask(HideTrayIconAsync);
        }

        Task ITrayIconModuleBaseTestInterface.ShowTrayIconTask => _showTrayIconTask;

        MutableProtoObservable<TrayIconModuleState> ITrayIconModuleBaseTestInterface.MutableTrayIconModuleState =>
            _trayIconModuleState;

        /// <summary>
        /// Unset until InitializeFromMainThread assigns it; HideTrayIconFromMainThread checks it
        /// for null.
        /// </summary>
        internal INotifyIcon NotifyIcon { get; private set; } = default!;
        /// <summary>
        /// Stays null if the page-file query failed, because that failure is logged and not
        /// rethrown.
        /// </summary>
        protected PageFileState? PageFileState { get; private set; }
        public IStateObservable<TrayIconModuleState> ObservableTrayIconModuleState =>
            _trayIconModuleState.AsStateObservable;

        /// <summary>
        /// Simulates a user click on the item named by menuItem. If showing the icon failed,
        /// awaiting the faulted _trayIconShown rethrows that failure here. The click runs on the
        /// dispatcher; an unknown name only logs a warning, and the task still completes normally.
        /// </summary>
        public async Task ExecuteAsync(TrayIconMenuItem menuItem)
        {
            _log.Info($"Waiting for tray icon to be shown...");
            // ConfigureAwait(false) lets the continuation run off the caller's context, since the
            // actual click is dispatched explicitly below.
            await _trayIconShown.Task.ConfigureAwait(false);

            _log.Info($"Dispatching menu item click...");
            await _dispatcher.InvokeAsync(() =>
            {
                if (!_contextMenu!.TryClickMenuItemByName(menuItem.Name))
                {
                    _log.Warn($"No menu item found with name {menuItem.Name}");
                }
            }).Task.ConfigureAwait(false);
        }

        /// <summary>
        /// The eager-service start is the normal trigger for showing the icon.
        /// </summary>
        void IEagerService<Visible>.Start() => ShowTrayIcon();

        /// <summary>
        /// A second call passes the guard check and returns at once, so _showTrayIconTask is
        /// replaced by an already completed task.
        /// </summary>
        public void ShowTrayIcon()
        {
            _showTrayIconTask = ShowTrayIconInternalAsync();
        }

        private async Task ShowTrayIconInternalAsync()
        {
            // The flag is claimed before the shutdown check, so a call made during shutdown also
            // uses up the single show attempt.
            var wasUninitialized = _initialized.CompareAndSet(false, true);
            if (ModuleShutdownToken.IsCancellationRequested || !wasUninitialized)
            {
                return;
            }

            // A failure in the GPU or Vulkan query, or in the show step, reaches the outer catch;
            // only the page-file query is allowed to fail softly.
            try
            {
                // Only gather this information once and save it since it doesn't change
                _gpuAdapters = await _hardwareInfoModule.GetGpuAdaptersAsync().ConfigureAwait(false);
                _vulkanSupport = await _hardwareInfoModule.GetVulkanSupportAsync().ConfigureAwait(false);

                try
                {
                    // Page-file state is optional: on failure a warning is logged, PageFileState
                    // stays null, and the icon is still shown.
                    PageFileState = await _hardwareInfoModule.GetPageFileStateAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _log.Warn($"Failed to retrieve page file state: {ex.Message}");
                }

                // Icon and menu objects belong to the dispatcher thread, so the show step runs
                // there after the background queries.
                await CallFromMainThreadAsync(ShowTrayIconFromMainThread);
            }
            catch (Exception ex)
            {
                // Waiters on _trayIconShown see the same exception, and the rethrow leaves it in
                // _showTrayIconTask as well.
                _trayIconShown.TrySetException(ex);
                throw;
            }

            // true as dummy value since generic TaskCompletionSource doesn't allow us to just set a result
            _trayIconShown.TrySetResult(true);
        }

        /// <summary>
        /// Shutdown is checked again because cancellation may have been requested while the
        /// hardware queries were awaited.
        /// </summary>
        private void ShowTrayIconFromMainThread()
        {
            if (ModuleShutdownToken.IsCancellationRequested)
            {
                return;
            }

            // Snapshot the current mode before building, so the observer below compares later
            // changes against the mode the menu was built for.
            _mouseInputMode = _runtimeSettingsModule.MouseInputMode;
            // Must precede RebuildMenu, because RebuildMenu does nothing while the icon is hidden.
            NotifyIcon.Visible = true;
            RebuildMenu();
            // Fire-and-forget loop that ends with ModuleShutdownToken; its task is not awaited.
            _ = ObserveMouseInputModeChangesAsync();
        }

        /// <summary>
        /// Registered as an exit task in InitializeFromMainThread; it hides the icon on the
        /// dispatcher thread.
        /// </summary>
        private Task HideTrayIconAsync() => CallFromMainThreadAsync(HideTrayIconFromMainThread);

        /// <summary>
        /// Clearing the items and hiding the icon means later RebuildMenu calls see a hidden icon
        /// and do not repopulate the menu during exit.
        /// </summary>
        private void HideTrayIconFromMainThread()
        {
            _contextMenu?.ClearItems();
            if (NotifyIcon is not null)
            {
                NotifyIcon.Visible = false;
            }
        }

        protected void RebuildMenu()
        {
            // Menu items may only be changed on the menu's own dispatcher; a call from elsewhere
            // is queued there without waiting, so the rebuild happens later. Before set-up creates
            // the menu there is nothing to rebuild.
            if (_contextMenu is null)
            {
                return;
            }

            if (_contextMenu.InvokeRequired)
            {
                _ = _contextMenu.Dispatcher.InvokeAsync(RebuildMenu);
                return;
            }

            if (_phenotypeFlagsController is null)
            {
                // We cannot build a menu without flags.
                return;
            }

            // A hidden icon means it is either not shown yet or hidden for exit; in both cases
            // there is nothing to rebuild.
            if (!NotifyIcon.Visible)
            {
                return;
            }

            // Clearing first prevents AddMenuItems from appending duplicate items to the previous
            // menu.
            _contextMenu.ClearItems();

            AddMenuItems(_contextMenu, _phenotypeFlagsController);
        }

        /// <summary>
        /// Records the clock's current UTC time as milliseconds since the Unix epoch; it is called
        /// only after a click action has finished without throwing.
        /// </summary>
        protected void UpdateUserActivityTimestamp()
        {
            _trayIconModuleState.Mutate(state =>
            {
                state.LastUserActivityTimestampMs = _clock.UtcNow.ToUnixTimeMilliseconds();
                return true;
            });
        }

        /// <summary>
        /// Create a menu item to the specified menuItem.
        /// </summary>
        protected IMenuItem CreateAndAddMenuItem(
            IMenuItemCollection menuItemCollection,
            string displayText,
            Func<Task> clickActionAsync,
            bool enabled = true,
            bool check = false)
        {
            // The timestamp is updated only after the awaited action completes; if the action
            // throws, the exception stays in the discarded task and no timestamp is written. A
            // null action makes the click do nothing.
            async Task ClickAsync()
            {
                if (clickActionAsync is not null)
                {
                    await clickActionAsync();
                    UpdateUserActivityTimestamp();
                }
            }

            // The menu event handler returns void, so the async click is started and its task
            // discarded.
            void ClickHandler(object? a, RoutedEventArgs b)
            {
                _ = ClickAsync();
            }

            return CreateAndAddMenuItemInternal(menuItemCollection, displayText, ClickHandler, enabled, check);
        }

        /// <summary>
        /// Lambdas that return a Task bind to the Func&lt;Task&gt; overload and are awaited there.
        /// This overload receives block lambdas and void calls. With no action, it creates a header
        /// item whose click does nothing, as the submenu headers below do.
        /// </summary>
        protected IMenuItem CreateAndAddMenuItem(
            IMenuItemCollection menuItemCollection,
            string displayText,
            Action? clickAction = null,
            bool enabled = true,
            bool check = false)
        {
            void ClickHandler(object? a, RoutedEventArgs b)
            {
                if (clickAction is not null)
                {
                    clickAction();
                    UpdateUserActivityTimestamp();
                }
            }

            return CreateAndAddMenuItemInternal(menuItemCollection, displayText, ClickHandler, enabled, check);
        }

        /// <summary>
        /// Returns the item so callers can add child items under it; the item itself serves as the
        /// collection for a submenu.
        /// </summary>
        private static IMenuItem CreateAndAddMenuItemInternal(
            IMenuItemCollection menuItemCollection,
            string displayText,
            RoutedEventHandler clickHandler,
            bool enabled = true,
            bool check = false)
        {
            var menuItem = menuItemCollection.AddMenuItem(displayText);
            menuItem.Click += clickHandler;
            menuItem.Enabled = enabled;
            menuItem.Checked = check;
            return menuItem;
        }

        protected void LaunchFeedback()
        {
            _feedbackModule.LaunchFeedback();
        }

        private async Task ObserveMouseInputModeChangesAsync()
        {
            await foreach (var mouseInputMode in _runtimeSettingsModule.ObservableRuntimeSettingsModuleState
                               .LatestChangesOfAsync(state => state.MouseInputMode, ModuleShutdownToken))
            {
                if (mouseInputMode != _mouseInputMode)
                {
                    _mouseInputMode = mouseInputMode;
                    _log.Debug($"Rebuilding menu items. New mouse mode: {_mouseInputMode}");
                    RebuildMenu();
                }
            }
        }

        /// <summary>
        /// Gets the emulator-ready scope first, then the surface-requests controller within that
        /// scope.
        /// </summary>
        protected async Task<Scoped<IEmulatorSurfaceRequestsController>> GetEmulatorSurfaceRequestsScopeAsync()
        {
            return await WhenActive(await GetEmulatorScopeAsync()).BlockingReturn(
                c => c.GetSurfaceRequestsController());
        }

        private async Task<Scoped<IEmulatorReadyController>> GetEmulatorScopeAsync()
        {
            return await WhenActive(_emulatorModule.Controller).BlockingReturn(
                c => c.GetEmulatorReadyScope());
        }

        /// <summary>
        /// Exit goes through ExitAppAsync, so the optional confirmation dialog applies.
        /// </summary>
        protected void CreateExitAppMenuItem()
        {
            CreateAndAddMenuItem(_contextMenu!, TrayIconMenuItem.Exit.Name, ExitAppAsync);
        }

        protected void CreateCheckForUpdatesMenuItem()
        {
            // The check-for-updates item opens the about box.
            CreateAndAddMenuItem(_contextMenu!, TrayIconMenuItem.CheckForUpdates.Name, _aboutBoxShower.ShowAboutBox);
        }

        protected void CreateLaunchEmulatorMenuItem(Action launchAction)
        {
            CreateAndAddMenuItem(_contextMenu!, TrayIconMenuItem.LaunchEmulator.Name, launchAction);
        }

        /// <summary>
        /// Adds menu items for graphics stack refresh rate override.
        /// </summary>
        protected void AddGraphicsStackRefreshRateOverrideItems()
        {
            AddGraphicsStackRefreshRateOverrideItems(_contextMenu!);
        }

        /// <summary>
        /// See <see cref="AddGraphicsStackRefreshRateOverrideItems()"/>
        /// </summary>
        protected void AddGraphicsStackRefreshRateOverrideItems(IMenuItemCollection menuItemCollection)
        {
            // `is true` means a missing controller still adds these items; only an explicit ON
            // flag moves them out of the tray menu.
            if (_phenotypeFlagsController?.Flags.DynamicFpsCapFeature.EnableOverlayFpsCapSetting is true)
            {
                // Moved into overlay as a submenu when this flag is ON
                return;
            }

            // Header item with no click action; the rate choices below are added under it.
            var refreshRateOverrideMenuItem = CreateAndAddMenuItem(
                menuItemCollection,
                TrayIconMenuItem.RefreshRateOverride.Name);
            // Default is checked when no override is stored. With an override of 60, only the 60
            // item is checked; a stored value not in this list, such as 90, leaves every item
            // unchecked.
            CreateAndAddMenuItem(
                refreshRateOverrideMenuItem,
                TrayIconMenuItem.RefreshRateDefault.Name,
                () => SetRefreshRateOverrideAsync(null),
                check: _runtimeSettingsModule.RefreshRateOverride is null);
            CreateAndAddMenuItem(
                refreshRateOverrideMenuItem,
                TrayIconMenuItem.RefreshRate30.Name,
                () => SetRefreshRateOverrideAsync(30),
                check: 30 == _runtimeSettingsModule.RefreshRateOverride);
            CreateAndAddMenuItem(
                refreshRateOverrideMenuItem,
                TrayIconMenuItem.RefreshRate60.Name,
                () => SetRefreshRateOverrideAsync(60),
                check: 60 == _runtimeSettingsModule.RefreshRateOverride);
            CreateAndAddMenuItem(
                refreshRateOverrideMenuItem,
                TrayIconMenuItem.RefreshRate120.Name,
                () => SetRefreshRateOverrideAsync(120),
                check: 120 == _runtimeSettingsModule.RefreshRateOverride);
            CreateAndAddMenuItem(
                refreshRateOverrideMenuItem,
                TrayIconMenuItem.RefreshRate144.Name,
                () => SetRefreshRateOverrideAsync(144),
                check: 144 == _runtimeSettingsModule.RefreshRateOverride);
        }

        /// <summary>
        /// Exactly one mode item is checked, the one matching the current setting. Guest ANGLE
        /// Vulkan is disabled when Vulkan support is NotSupported, which relies on _vulkanSupport
        /// already being cached. A separator closes the group.
        /// </summary>
        protected void AddGraphicsStackOverrideItems(IMenuItemCollection menuItemCollection)
        {
            var currentGraphicsStackMode = _runtimeSettingsModule.GraphicsStackOverrideMode;
            var graphicsStackMenuItem = CreateAndAddMenuItem(menuItemCollection, "Graphics Stack Override");
            CreateAndAddMenuItem(
                graphicsStackMenuItem,
                TrayIconMenuItem.GraphicsStackSystemDefault.Name,
                () => SetGraphicsStackOverrideAsync(RuntimeSettingsModuleState.Types.GraphicsStackOverrideMode
                    .SystemDefault),
                true,
                currentGraphicsStackMode is RuntimeSettingsModuleState.Types.GraphicsStackOverrideMode.SystemDefault);
            CreateAndAddMenuItem(
                graphicsStackMenuItem,
                TrayIconMenuItem.GraphicsStackGuestAngleVulkan.Name,
                () => SetGraphicsStackOverrideAsync(RuntimeSettingsModuleState.Types.GraphicsStackOverrideMode
                    .GuestAngleVulkan),
                _vulkanSupport!.SupportLevel is not SupportLevel.NotSupported,
                currentGraphicsStackMode is
                    RuntimeSettingsModuleState.Types.GraphicsStackOverrideMode.GuestAngleVulkan);
            CreateAndAddMenuItem(
                graphicsStackMenuItem,
                TrayIconMenuItem.GraphicsStackHostAngleD3D11.Name,
                () => SetGraphicsStackOverrideAsync(RuntimeSettingsModuleState.Types.GraphicsStackOverrideMode
                    .HostAngleD3D11),
                true,
                currentGraphicsStackMode is
                    RuntimeSettingsModuleState.Types.GraphicsStackOverrideMode.HostAngleD3D11);
            CreateAndAddMenuItem(
                graphicsStackMenuItem,
                TrayIconMenuItem.GraphicsStackGuestAngleNexus.Name,
                () => SetGraphicsStackOverrideAsync(RuntimeSettingsModuleState.Types.GraphicsStackOverrideMode
                    .GuestAngleNexus),
                true,
                currentGraphicsStackMode is
                    RuntimeSettingsModuleState.Types.GraphicsStackOverrideMode.GuestAngleNexus);
            menuItemCollection.AddSeparator();
        }

        /// <summary>
        /// One item per cached GPU adapter, each checked when its Luid matches the stored override.
        /// Each lambda captures its own adapter because foreach creates a fresh variable per
        /// iteration. Choosing an item always stores the value and shows the restart dialog,
        /// because SetVulkanDeviceOverrideAsync has no equality check.
        /// </summary>
        protected void AddVulkanDeviceOverrideItems(IMenuItemCollection menuItemCollection)
        {
            var vulkanMenuItem = CreateAndAddMenuItem(
                menuItemCollection,
                TrayIconMenuItem.VulkanDeviceOverride.Name);
            var noOverrideMenuItem = CreateAndAddMenuItem(
                vulkanMenuItem,
                "System Default",
                () => SetVulkanDeviceOverrideAsync(null));
            noOverrideMenuItem.Checked = _runtimeSettingsModule.VulkanDeviceOverrideLuid is null;

            foreach (var adapter in _gpuAdapters!)
            {
                var guestAdapterMenuItem = CreateAndAddMenuItem(
                    vulkanMenuItem,
                    adapter.Name,
                    () => SetVulkanDeviceOverrideAsync(adapter.Luid));
                guestAdapterMenuItem.Checked =
                    _runtimeSettingsModule.VulkanDeviceOverrideLuid == adapter.Luid;
            }
        }

        /// <summary>
        /// Each layer item toggles to the opposite of the state read when the menu was built.
        /// Because the change rebuilds the menu, the next click toggles from the new state.
        /// </summary>
        protected void AddVulkanInstanceLayerItems(IMenuItemCollection menuItemCollection)
        {
            var vulkanInstanceMenuItem = CreateAndAddMenuItem(
                menuItemCollection,
                TrayIconMenuItem.VulkanInstanceImplicitLayers.Name);

            foreach (var layerName in _vulkanLayerInfo.EnableableInstalledLayersNames!)
            {
                var layerEnabled = _runtimeSettingsModule.IsVulkanInstanceLayerEnabled(layerName);
                CreateAndAddMenuItem(
                    vulkanInstanceMenuItem,
                    layerName,
                    () => ChangeLayerUseAsync(layerName, !layerEnabled),
                    check: layerEnabled);
            }
        }

        /// <summary>
        /// The item is checked only when the current mode is Touchscreen; clicking it goes through
        /// SetMouseInputMode.
        /// </summary>
        protected void AddTouchscreenMouseInputModeMenuItem(IMenuItemCollection menuItemCollection)
        {
            var currentInputMode = _runtimeSettingsModule.MouseInputMode;
            CreateAndAddMenuItem(menuItemCollection, TrayIconMenuItem.TouchscreenInputItem.Name,
                () => { SetMouseInputMode(MouseInputMode.Touchscreen); }, true,
                currentInputMode == MouseInputMode.Touchscreen);
        }

        /// <summary>
        /// Same pattern as the touchscreen item, for RelativeCursor.
        /// </summary>
        protected void AddRelativeMouseInputModeMenuItem(IMenuItemCollection menuItemCollection)
        {
            var currentInputMode = _runtimeSettingsModule.MouseInputMode;
            CreateAndAddMenuItem(menuItemCollection, TrayIconMenuItem.RelativeInputItem.Name,
                () => { SetMouseInputMode(MouseInputMode.RelativeCursor); }, true,
                currentInputMode == MouseInputMode.RelativeCursor);
        }

        /// <summary>
        /// Same pattern as the touchscreen item, for the Kiwi mode.
        /// </summary>
        protected void AddKiwiMouseInputModeMenuItem(IMenuItemCollection menuItemCollection)
        {
            var currentInputMode = _runtimeSettingsModule.MouseInputMode;
            CreateAndAddMenuItem(menuItemCollection, TrayIconMenuItem.KiwiInputItem.Name,
                () => { SetMouseInputMode(MouseInputMode.Kiwi); }, true,
                currentInputMode == MouseInputMode.Kiwi);
        }

        /// <summary>
        /// One item per ratio, checked when it matches displayRatio. The portrait item maps to
        /// _9By16. Every item passes the same package name and current size to
        /// SetDisplayRatioAsync.
        /// </summary>
        protected void AddDisplayRatioMenuItems(DisplayRatio displayRatio, DisplaySize currentSize, string packageName, IMenuItemCollection menuItemCollection)
        {
            CreateAndAddMenuItem(menuItemCollection, TrayIconMenuItem.DisplayRatio16By9.Name,
                () => SetDisplayRatioAsync(packageName, currentSize, DisplayRatio._16By9), true,
                displayRatio == DisplayRatio._16By9);
            CreateAndAddMenuItem(menuItemCollection, TrayIconMenuItem.DisplayRatio16By10.Name,
                () => SetDisplayRatioAsync(packageName, currentSize, DisplayRatio._16By10), true,
                displayRatio == DisplayRatio._16By10);
            CreateAndAddMenuItem(menuItemCollection, TrayIconMenuItem.DisplayRatio21By9.Name,
                () => SetDisplayRatioAsync(packageName, currentSize, DisplayRatio._21By9), true,
                displayRatio == DisplayRatio._21By9);
            CreateAndAddMenuItem(menuItemCollection, TrayIconMenuItem.DisplayRatio3By2.Name,
                () => SetDisplayRatioAsync(packageName, currentSize, DisplayRatio._3By2), true,
                displayRatio == DisplayRatio._3By2);
            CreateAndAddMenuItem(menuItemCollection, TrayIconMenuItem.DisplayRatioPortrait.Name,
                () => SetDisplayRatioAsync(packageName, currentSize, DisplayRatio._9By16), true,
                displayRatio == DisplayRatio._9By16);
        }

        /// <summary>
        /// Developer mode counts as on exactly when DeveloperModeState is non-null. The ADB submenu
        /// is added only in that case, because ADB state lives inside that object.
        /// </summary>
        protected void AddProdDeveloperOptionsMenuItems(IMenuItemCollection menuRoot)
        {
            var developerModeState = _runtimeSettingsModule.DeveloperModeState;
            var developerModeEnabled = developerModeState is not null;
            var developerOptionsHeader = CreateAndAddMenuItem(
                menuRoot, TrayIconMenuItem.ProductionDeveloperOptionsHeader.Name);
            CreateAndAddMenuItem(
                developerOptionsHeader,
                TrayIconMenuItem.DeveloperOptionsOn.Name,
                () => SetDeveloperModeState(true),
                check: developerModeEnabled);
            CreateAndAddMenuItem(
                developerOptionsHeader,
                TrayIconMenuItem.DeveloperOptionsOff.Name,
                () => SetDeveloperModeState(false),
                check: !developerModeEnabled);
            if (developerModeEnabled)
            {
                developerOptionsHeader.AddSeparator();
                var adbHeader = CreateAndAddMenuItem(developerOptionsHeader, TrayIconMenuItem.AdbHeader.Name);
                var adbEnabled = developerModeState!.AdbEnabled;
                CreateAndAddMenuItem(
                    adbHeader,
                    TrayIconMenuItem.AdbOn.Name,
                    () => SetAdbEnabled(true),
                    check: adbEnabled);
                CreateAndAddMenuItem(
                    adbHeader,
                    TrayIconMenuItem.AdbOff.Name,
                    () => SetAdbEnabled(false),
                    check: !adbEnabled);
            }
        }

        /// <summary>
        /// Choosing the state that is already active logs an error and changes nothing. Turning on
        /// stores a fresh default DeveloperModeState; turning off stores null.
        /// </summary>
        private void SetDeveloperModeState(bool enabled)
        {
            if ((_runtimeSettingsModule.DeveloperModeState is not null) == enabled)
            {
                _log.Error(
                    $"SetDeveloperModeState called with {enabled} but developer mode is already in that",
                    $" state.");
                return;
            }

            _runtimeSettingsModule.DeveloperModeState = enabled ? new DeveloperModeState() : null;
            RebuildMenu();
        }

        /// <summary>
        /// Does nothing when developer mode is off or ADB is already in the requested state.
        /// </summary>
        private void SetAdbEnabled(bool enabled)
        {
            var developerModeState = _runtimeSettingsModule.DeveloperModeState;
            if (developerModeState is null || developerModeState.AdbEnabled == enabled)
            {
                _log.Error(
                    $"SetAdbEnabled called with {enabled} but DeveloperModeState is null or AdbEnabled is",
                    $" already in that state.");
                return;
            }

            // Builds a new state from the current one with AdbEnabled replaced and assigns it
            // back, instead of editing the object the settings module holds.
            _runtimeSettingsModule.DeveloperModeState = new DeveloperModeState(developerModeState) { AdbEnabled = enabled };
            RebuildMenu();
        }

        /// <summary>
        /// Selecting the mode already in use does nothing. Otherwise the mode is stored first, then
        /// the restart dialog is awaited, then the menu is rebuilt.
        /// </summary>
        private async Task SetGraphicsStackOverrideAsync(
            RuntimeSettingsModuleState.Types.GraphicsStackOverrideMode mode)
        {
            if (_runtimeSettingsModule.GraphicsStackOverrideMode == mode)
            {
                return;
            }

            _runtimeSettingsModule.GraphicsStackOverrideMode = mode;
            await ShowRestartRequiredAsync();
            RebuildMenu();
        }

        /// <summary>
        /// When runtime changes are switched off by flag, the restart dialog is awaited before the
        /// new value is stored. Otherwise a null rate resolves to the emulator's default rate, the
        /// vsync request is sent, and the override is stored only once the running emulator reports
        /// the target rate within one second. On either failure an error dialog is shown without
        /// being awaited, and the old setting is kept.
        /// </summary>
        private async Task SetRefreshRateOverrideAsync(uint? refreshRate)
        {
            if (refreshRate == _runtimeSettingsModule.RefreshRateOverride)
            {
                return;
            }

            if (_phenotypeFlagsController?.Flags.DynamicFpsCapFeature.EnableChangingFpsCapAtRuntime is false)
            {
                await ShowRestartRequiredAsync();
                _runtimeSettingsModule.RefreshRateOverride = refreshRate;
                RebuildMenu();
                return;
            }

            // Null means "use the default", so the emulator's DefaultRefreshRateHz becomes the
            // concrete target for the vsync request.
            var targetRefreshRate = refreshRate
                ?? _emulatorModule.ObservableEmulatorState.GetCurrentState().DefaultRefreshRateHz;

            var didSet = await TrySetRefreshRateOverrideAsync(new SetGuestVsyncRequest
                { VsyncPeriodNs = MonitorUtils.ConvertHertzToPeriodNs(targetRefreshRate) });

            if (!didSet)
            {
                _log.Warn($"Failed to set refresh rate override.");
                _ = _dialogService.ShowThemedDialogAsync(
                    new DialogModel
                    {
                        Header = StringResources.GameUpdateErrorTitle,
                        Body = StringResources.TryAgainErrorText,
                        PrimaryAction = StringResources.GenericYesButtonText,
                    }, CancellationToken.None);
                return;
            }

            var confirmed = await _emulatorModule.ObservableEmulatorState.WaitUntil(
                state => state.Running?.RefreshRate == targetRefreshRate,
                TimeSpan.FromSeconds(1));

            if (!confirmed)
            {
                _log.Warn($"Could not confirm emulator refresh rate update to {targetRefreshRate} Hz.");
                _ = _dialogService.ShowThemedDialogAsync(
                    new DialogModel
                    {
                        Header = StringResources.GameUpdateErrorTitle,
                        Body = StringResources.TryAgainErrorText,
                        PrimaryAction = StringResources.GenericYesButtonText,
                    }, CancellationToken.None);
                return;
            }

            _log.Info($"Confirmed refresh rate change to {targetRefreshRate} Hz.");
            // Stores the requested value, which may be null, and not the resolved target, so the
            // Default item stays checked after choosing the default.
            _runtimeSettingsModule.RefreshRateOverride = refreshRate;
            RebuildMenu();
        }

        /// <summary>
        /// Returns the emulator's answer to SetGuestVsyncAsync. Scope invalidation returns false:
        /// it is logged as a warning when the emulator was never ready, and as an error when it
        /// stopped during the request. Other exceptions propagate to the caller.
        /// </summary>
        private async Task<bool> TrySetRefreshRateOverrideAsync(SetGuestVsyncRequest request)
        {
            try
            {
                var emulatorReadyScope = await GetEmulatorScopeAsync();
                return await WhenActive(emulatorReadyScope).AsyncReturn((c, _) => c.SetGuestVsyncAsync(request));
            }
            catch (ScopeInvalidatedException e) when (!e.WasActive)
            {
                _log.Warn($"Unable to set refresh rate override as emulator is not runnable.");
            }
            catch (ScopeInvalidatedException)
            {
                _log.Error(
                    $"While setting refresh rate override, emulator became no longer runnable. ",
                    $"Request likely failed and tray icon menu might be inconsistent.");
            }

            return false;
        }

        /// <summary>
        /// The layer setting is changed first, then the restart dialog is awaited, and only then is
        /// the menu rebuilt.
        /// </summary>
        private async Task ChangeLayerUseAsync(string name, bool enable)
        {
            _runtimeSettingsModule.ChangeLayerUse(name, enable);
            await ShowRestartRequiredAsync();
            RebuildMenu();
        }

        /// <summary>
        /// Null clears the override, which is what the System Default item passes.
        /// </summary>
        private async Task SetVulkanDeviceOverrideAsync(long? luid)
        {
            _runtimeSettingsModule.VulkanDeviceOverrideLuid = luid;
            await ShowRestartRequiredAsync();
            RebuildMenu();
        }

        /// <summary>
        /// The dialog is awaited, but its outcome is not examined.
        /// </summary>
        private async Task ShowRestartRequiredAsync()
        {
            await _dialogService.ShowThemedDialogAsync(
                new DialogModel
                {
                    Header = StringResources.RestartNeededForSettingsChangeTitle,
                    Body = StringResources.RestartNeededForSettingsChangeText,
                    PrimaryAction = StringResources.GenericYesButtonText,
                }, CancellationToken.None);
        }

        MouseInputMode ITrayIconModuleBaseTestInterface.MouseInputMode => _mouseInputMode;

        /// <summary>
        /// Records the choice, then sends the mode to each running session's host display without
        /// waiting for any of them. It stores the setting regardless of those results. It does not
        /// rebuild the menu itself; the check marks update when ObserveMouseInputModeChangesAsync
        /// sees the new mode.
        /// </summary>
        private void SetMouseInputMode(MouseInputMode inputMode)
        {
            _recorderLogger.LogInstantEventWithDescriptor(RecorderCodes.Session.MouseInputModeSetFromMenu,
                (long)inputMode);

            foreach (var appSession in _appSessionModule.ObservableAppSessionModuleState.GetCurrentState()
                         .AppSessions())
            {
                if (appSession.IsRunning())
                {
                    _ = TrySetMouseInputModeAsync(new SetMouseInputModeRequest
                    {
                        MouseInputMode = inputMode, HostDisplayId = appSession.SurfaceState.HostDisplayId
                    });
                }
            }

            _runtimeSettingsModule.MouseInputMode = inputMode;
        }

        /// <summary>
        /// Follows the same scope-invalidation handling as TrySetRefreshRateOverrideAsync, but
        /// failures are only logged and nothing is reported back to the caller.
        /// </summary>
        private async Task TrySetMouseInputModeAsync(SetMouseInputModeRequest request)
        {
            try
            {
                var surfaceRequestsScope = await GetEmulatorSurfaceRequestsScopeAsync();
                await WhenActive(surfaceRequestsScope).AsyncCall((c, ct) => c.SetMouseInputModeAsync(request, ct));
            }
            catch (ScopeInvalidatedException e) when (!e.WasActive)
            {
                _log.Warn($"unable to set mouse input mode as emulator is not runnable.");
            }
            catch (ScopeInvalidatedException)
            {
                _log.Error(
                    $"while setting mouse input mode, emulator became no longer runnable; request likely",
                    $"failed and tray icon menu may be inconsistent.");
            }
        }

        /// <summary>
        /// Records the chosen ratio and shows the display-ratio dialog. It then builds an
        /// AndroidDisplay from the converted ratio and the short edge of the current size, and
        /// hands it to the subclass without awaiting.
        /// </summary>
        private async Task SetDisplayRatioAsync(string packageName, DisplaySize currentSize,
            DisplayRatio displayRatio)
        {
            _recorderLogger.LogInstantEventWithDescriptor(RecorderCodes.Session.DisplayRatioSetFromMenu,
                (long)displayRatio);

            var result = await _dialogService.ShowThemedDialogAsync(
                new DialogModel
                {
                    Header = StringResources.TrayIconDisplayRatioSelectionTitle,
                    Body = StringResources.TrayIconDisplayRatioSelectionText,
                    PrimaryAction = StringResources.GenericYesButtonText,
                }, CancellationToken.None);

            var display = new AndroidDisplay(displayRatio.ToKiwiDisplayRatio(), currentSize.ShortEdgeLength());

            _ = TrySetDisplayRatioAsync(packageName, display);
        }

        /// <summary>
        /// Called by RebuildMenu on the menu's dispatcher, after the items are cleared, with a
        /// non-null flags controller. Implementations compose the menu from the protected helpers.
        /// </summary>
        protected abstract void AddMenuItems(
            IMenuItemCollection menuRoot,
            IPhenotypeFlagsController phenotypeFlagsController);

        /// <summary>
        /// The confirmation dialog appears only when the flag is explicitly true; any outcome other
        /// than the primary button cancels the exit.
        /// </summary>
        private async Task ExitAppAsync()
        {
            if (_phenotypeFlagsController?.Flags.LifecycleFeature.EnableExitConfirmationDialog is true)
            {
                var result = await _dialogService.ShowThemedDialogAsync(
                    new DialogModel
                    {
                        Header = StringResources.QuitWithRunningGamesWarningTitle,
                        Body = StringResources.QuitWithRunningGamesWarningText,
                        PrimaryAction = StringResources.QuitWithRunningGamesWarningOkButtonText,
                        SecondaryAction = StringResources.DialogCancelText,
                    }, CancellationToken.None);

                if (result is not DialogOutcome.Primary)
                {
                    return;
                }
            }

            // The exit is requested as graceful, without an error code, and attributed to a user
            // action.
            _exitService.ExitApp(IExitService.ExitType.GracefulWithoutErrorCode, ServiceExitReason.UserAction);
        }

        /// <summary>
        /// Started without being awaited by SetDisplayRatioAsync, so its result and any exception
        /// are not observed there.
        /// </summary>
        protected abstract Task TrySetDisplayRatioAsync(string packageName, AndroidDisplay androidDisplay);
    }
}

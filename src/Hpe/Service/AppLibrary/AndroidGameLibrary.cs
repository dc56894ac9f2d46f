/*
 * Keeps one Android user's app library: a persisted state map keyed by package name, and one
 * adopted child scope per tracked package that does the install, update, cancel and launch work
 * for it. Activation resolves the flags, user settings and Android user controllers, builds the
 * recorder wrapper, then rebuilds scopes from cached state. While active, three loops run side by
 * side: an emulator state observer, a 24-hour maintenance cycle, and an Android user observer that
 * adds scopes for newly seen installed or installing packages. Metadata and controls fetches are
 * each chained on their own task so that fetches of one kind run one after another, and a pulse
 * scheduler times out installs that stop reporting.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.AppLibrary.AndroidAppScopes;
using Google.Hpe.Service.AppLibrary.Metrics;
using Google.Hpe.Service.AppSession;
using Google.Hpe.Service.Client;
using Google.Hpe.Service.Emulator;
using Google.Hpe.Service.InputMap;
using Google.Hpe.Service.KiwiEmulator;
using static Google.Hpe.Service.KiwiEmulator.Stopping.Types;
using Google.Hpe.Service.Protos;
using Google.Hpe.Service.SystemCompatibility;
using Google.Hpe.Service.UserSettings;
using Google.Hpe.Service.Util;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.DIUtils;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.AndroidUsers.API;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Games.Service.GatewayClient.Api;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Service.Recorder.API;
using Google.Play.Games.Service.Resources;
using Google.Play.Games.Service.UI;
using Google.Play.Games.Utils;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using Google.Protobuf;
using ScreenAspectRatio = Google.Hpe.Shared.V1.ScreenAspectRatio;
using AutoFactory = Google.Play.Games.Utils.AutoFactory;

namespace Google.Hpe.Service.AppLibrary
{
    /// <summary>
    /// Serves as the game library controller, the test hook, and the receiver of install pulses.
    /// Child app scopes are attached to it through Adopt.
    /// </summary>
    public class AndroidGameLibrary : Scope, IAndroidGameLibraryControllerTestInterface, IGameLibraryController, IAppInstallationPulseMonitor
    {
        /// <summary>
        /// Holds the injected services and joins them with the four per-user arguments given to
        /// Create. Arguments are passed to the constructor by position, so their order must match
        /// the constructor's parameter list.
        /// </summary>
        public class Factory : IGameLibraryController.IFactory
        {
            private readonly IEmulatorModule _emulatorModuleRef;
            private readonly IPhenotypeModule _phenotypeModule;
            private readonly ISystemCompatibilityModule _systemCompatibilityModuleRef;
            private readonly IGatewayClientModule _gatewayClientModuleRef;
            private readonly IDialogService _dialogServiceRef;
            private readonly IEventSchedulerFactory _eventSchedulerFactory;
            private readonly IUserSettingsModule _userSettingsModule;
            private readonly IHypervisorModule _hypervisorModuleRef;
            private readonly IClock _clock;
            private readonly IDelayer _delayer;
            private readonly IIoOperations _ioOperations;
            private readonly IRecorderModule _recorderModuleRef;
            private readonly AndroidGameLibraryUtils _androidGameLibraryUtils;
            private readonly IResolvable<IGraphicsSettingsAdapter> _graphicsSettingsAdapterResolvable;
            private readonly ISingleLibraryAppController.IFactory _singleLibraryAppScopeFactory;
            private readonly IAppLibraryRecorderWrapper.IFactory _appLibraryRecorderWrapperFactory;
            private readonly IAcquisitionResolver _acquisitionResolver;
            private readonly IAppSessionMonitorUtils _appSessionMonitorUtils;

            public Factory(
                IEmulatorModule emulatorModuleRef,
                IPhenotypeModule phenotypeModule,
                ISystemCompatibilityModule systemCompatibilityModuleRef,
                IGatewayClientModule gatewayClientModuleRef,
                IDialogService dialogServiceRef,
                IEventSchedulerFactory eventSchedulerFactory,
                IUserSettingsModule userSettingsModule,
                IHypervisorModule hypervisorModuleRef,
                IClock clock,
                IDelayer delayer,
                IIoOperations ioOperations,
                IRecorderModule recorderModuleRef,
                AndroidGameLibraryUtils androidGameLibraryUtils,
                IResolvable<IGraphicsSettingsAdapter> graphicsSettingsAdapterResolvable,
                ISingleLibraryAppController.IFactory singleLibraryAppScopeFactory,
                IAppLibraryRecorderWrapper.IFactory appLibraryRecorderWrapperFactory,
                IAcquisitionResolver acquisitionResolver,
                IAppSessionMonitorUtils appSessionMonitorUtils)
            {
                _emulatorModuleRef = emulatorModuleRef;
                _phenotypeModule = phenotypeModule;
                _systemCompatibilityModuleRef = systemCompatibilityModuleRef;
                _gatewayClientModuleRef = gatewayClientModuleRef;
                _dialogServiceRef = dialogServiceRef;
                _eventSchedulerFactory = eventSchedulerFactory;
                _userSettingsModule = userSettingsModule;
                _hypervisorModuleRef = hypervisorModuleRef;
                _clock = clock;
                _delayer = delayer;
                _ioOperations = ioOperations;
                _recorderModuleRef = recorderModuleRef;
                _androidGameLibraryUtils = androidGameLibraryUtils;
                _graphicsSettingsAdapterResolvable = graphicsSettingsAdapterResolvable;
                _singleLibraryAppScopeFactory = singleLibraryAppScopeFactory;
                _appLibraryRecorderWrapperFactory = appLibraryRecorderWrapperFactory;
                _acquisitionResolver = acquisitionResolver;
                _appSessionMonitorUtils = appSessionMonitorUtils;
            }

            /// <summary>
            /// Builds a library for one Android user. The state observables, the user controller
            /// scope and the install intent manager come from the caller; every library this
            /// factory makes gets the same service references.
            /// </summary>
            public AndroidGameLibrary Create(
                MutableProtoObservable<AndroidGameLibraryState> androidGameLibraryStateObservableRef,
                Scoped<IAndroidUserController> androidUserControllerScope,
                MutableProtoObservable<AppLibraryModuleState> appLibraryModuleStateRef,
                IInstallIntentAttributesManager installIntentAttributesManager)
            {
                return new AndroidGameLibrary(
                    _emulatorModuleRef,
                    _phenotypeModule,
                    _systemCompatibilityModuleRef,
                    _gatewayClientModuleRef,
                    _dialogServiceRef,
                    _eventSchedulerFactory,
                    _userSettingsModule,
                    _hypervisorModuleRef,
                    _clock,
                    _delayer,
                    _ioOperations,
                    _recorderModuleRef,
                    _androidGameLibraryUtils,
                    _graphicsSettingsAdapterResolvable,
                    _singleLibraryAppScopeFactory,
                    _appLibraryRecorderWrapperFactory,
                    _acquisitionResolver,
                    _appSessionMonitorUtils,
                    androidGameLibraryStateObservableRef,
                    androidUserControllerScope,
                    appLibraryModuleStateRef,
                    installIntentAttributesManager);
            }
        }

        /// <summary>
        /// Stopping reasons that make ObserveEmulatorStateAsync ask every scope to retry in-flight
        /// installs at once, with the disk space warning source, instead of waiting for the
        /// emulator to be healthy again.
        /// </summary>
        internal static readonly ISet<KiwiEmulator.Stopping.Types.StoppingReason> ReattemptStoppingReasons =
            new HashSet<KiwiEmulator.Stopping.Types.StoppingReason>
            {
                KiwiEmulator.Stopping.Types.StoppingReason._5MBFreeSpaceReached,
                KiwiEmulator.Stopping.Types.StoppingReason._700MBFreeSpaceReached,
            };

        private static readonly Logger _log = Logger.ForEnclosingType();

        /// <summary>
        /// Packages never tracked when they show up as install sessions. For installed apps,
        /// ShouldTrackApp lets SystemAppAllowList override this set, but
        /// ProcessEmulatorInstallingApps checks this set on its own, so for sessions it always
        /// blocks.
        /// </summary>
        private static readonly ISet<string> _appDisallowList = new HashSet<string>
        {
            "com.android.chrome",
            "com.google.android.apps.docs",
            "com.google.android.apps.docs.editors.docs",
            "com.google.android.apps.docs.editors.sheets",
            "com.google.android.apps.docs.editors.slides",
            "com.google.android.apps.dynamite",
            "com.google.android.apps.meetings",
            "com.google.android.apps.nbu.files",
            "com.google.android.apps.photos",
            "com.google.android.apps.tachyon",
            "com.google.android.apps.tasks",
            "com.google.android.calendar",
            "com.google.android.contactkeys",
            "com.google.android.gm",
            "com.google.android.keep",
            "com.google.android.safetycore",
            "com.google.android.talk",
            "com.google.android.verifier",
            "com.google.android.youtube",
        };

        /// <summary>
        /// One adopted child scope per package name. It is read by the emulator and user observers,
        /// the maintenance loop and the pulse callback, and written by CreateSingleAppScope and
        /// RemoveScope, so a concurrent map is used. An entry can stay here after its scope has
        /// become invalid.
        /// </summary>
        private readonly ConcurrentDictionary<string, IAdopted<SingleLibraryAppScope>> _appScopeMapping =
            new ConcurrentDictionary<string, IAdopted<SingleLibraryAppScope>>();

        private readonly IEmulatorModule _emulatorModuleRef;
        private readonly MutableProtoObservable<AndroidGameLibraryState> _androidGameLibraryStateObservableRef;
        /// <summary>
        /// User state passed on to child scopes. ObserveUserStateAsync commits to it only after
        /// installed apps and install sessions are processed, so a child sees a user state whose
        /// packages already have scopes.
        /// </summary>
        private readonly MutableObservable<AndroidUsersState.Types.AndroidUser> _androidUserStateForChildScopes;
        private readonly IClock _clock;
        private readonly IPhenotypeModule _phenotypeModule;
        private readonly ISystemCompatibilityModule _systemCompatibilityModuleRef;
        private readonly IGatewayClientModule _gatewayClientModuleRef;
        private readonly IDialogService _dialogServiceRef;
        /// <summary>
        /// Events are keyed by package name. When the delay runs out without being rescheduled,
        /// MarkActiveInstallsUnhealthy receives the last package that was passed in.
        /// </summary>
        private readonly IEventScheduler<string> _pulseMonitor;
        private readonly IUserSettingsModule _userSettingsModule;
        private readonly IIoOperations _ioOperations;
        private readonly IHypervisorModule _hypervisorModuleRef;
        private readonly IRecorderModule _recorderModuleRef;
        private readonly MutableProtoObservable<AppLibraryModuleState> _appLibraryModuleStateRef;
        private readonly Scoped<IAndroidUserController> _androidUserControllerScope;
        private readonly AndroidGameLibraryUtils _androidGameLibraryUtils;
        private readonly IResolvable<IGraphicsSettingsAdapter> _graphicsSettingsAdapterResolvable;
        private readonly IDelayer _delayer;
        private readonly ISingleLibraryAppController.IFactory _singleLibraryAppScopeFactory;
        private readonly IAppLibraryRecorderWrapper.IFactory _appLibraryRecorderWrapperFactory;
        private readonly IAcquisitionResolver _acquisitionResolver;
        private readonly IInstallIntentAttributesManager _installIntentAttributesManager;
        private readonly IAppSessionMonitorUtils _appSessionMonitorUtils;

        /// <summary>
        /// Created in OnActivatingAsync. The failure paths of InstallAsync, CancelInstall and
        /// UpdateGameAsync log through it, and every child scope receives it.
        /// </summary>
        private IAppLibraryRecorderWrapper _appLibraryRecorderWrapper = default!;
        /// <summary>
        /// Switched on by the first ObservedInstallActivity call. That first call uses the default
        /// pulse delay rather than the healthy one.
        /// </summary>
        private AtomicBoolean _observedOneInstall = default!;
        /// <summary>
        /// Set when a stopping emulator has been handled and cleared at the next healthy state.
        /// This pairs one shutdown notice with one reboot retry per stop.
        /// </summary>
        private AtomicBoolean _wasRetriesMarked = default!;
        /// <summary>
        /// Tail of a chain. Each queued metadata fetch is appended after the previous one, so
        /// fetches run in queue order. It starts completed, so the first fetch runs at once.
        /// </summary>
        private Task _fetchGameMetadataTask = Task.CompletedTask;
        /// <summary>
        /// Same chaining as the metadata task, but separate, so a controls fetch can overlap a
        /// metadata fetch without waiting for it.
        /// </summary>
        private Task _fetchGameControlsTask = Task.CompletedTask;
        /// <summary>
        /// This field, the next three and the library id are null until OnActivatingAsync fills
        /// them in. Anything that reads them has to run after activation starts.
        /// </summary>
        private IPhenotypeFlagsController _phenotypeFlagsController = default!;
        private IUserSettingsController _userSettingsController = default!;
        private IAndroidUserController _androidUserController = default!;
        private IAccountController _accountController = default!;
        private AppLibraryId _appLibraryId = default!;

        /// <summary>
        /// Null-checks each dependency before storing it. The pulse scheduler is built here with
        /// MarkActiveInstallsUnhealthy as its callback, so it exists before activation.
        /// </summary>
        [AutoFactory.AutoFactory(FactoryBaseType = typeof(IGameLibraryController.IFactory))]
        internal AndroidGameLibrary(
            [AutoFactory.Injected] IEmulatorModule emulatorModuleRef,
            [AutoFactory.Injected] IPhenotypeModule phenotypeModule,
            [AutoFactory.Injected] ISystemCompatibilityModule systemCompatibilityModuleRef,
            [AutoFactory.Injected] IGatewayClientModule gatewayClientModuleRef,
            [AutoFactory.Injected] IDialogService dialogServiceRef,
            [AutoFactory.Injected] IEventSchedulerFactory eventSchedulerFactory,
            [AutoFactory.Injected] IUserSettingsModule userSettingsModule,
            [AutoFactory.Injected] IHypervisorModule hypervisorModuleRef,
            [AutoFactory.Injected] IClock clock,
            [AutoFactory.Injected] IDelayer delayer,
            [AutoFactory.Injected] IIoOperations ioOperations,
            [AutoFactory.Injected] IRecorderModule recorderModuleRef,
            [AutoFactory.Injected] AndroidGameLibraryUtils androidGameLibraryUtils,
            [AutoFactory.Injected] IResolvable<IGraphicsSettingsAdapter> graphicsSettingsAdapterResolvable,
            [AutoFactory.Injected] ISingleLibraryAppController.IFactory singleLibraryAppScopeFactory,
            [AutoFactory.Injected] IAppLibraryRecorderWrapper.IFactory appLibraryRecorderWrapperFactory,
            [AutoFactory.Injected] IAcquisitionResolver acquisitionResolver,
            [AutoFactory.Injected] IAppSessionMonitorUtils appSessionMonitorUtils,
            MutableProtoObservable<AndroidGameLibraryState> androidGameLibraryStateObservableRef,
            Scoped<IAndroidUserController> androidUserControllerScope,
            MutableProtoObservable<AppLibraryModuleState> appLibraryModuleStateRef,
            IInstallIntentAttributesManager installIntentAttributesManager)
        {
            _emulatorModuleRef = Require.NotNull(emulatorModuleRef);
            _androidGameLibraryStateObservableRef = androidGameLibraryStateObservableRef;
            _phenotypeModule = Require.NotNull(phenotypeModule);
            _systemCompatibilityModuleRef = Require.NotNull(systemCompatibilityModuleRef);
            _gatewayClientModuleRef = Require.NotNull(gatewayClientModuleRef);
            _dialogServiceRef = Require.NotNull(dialogServiceRef);
            _clock = Require.NotNull(clock);
            _delayer = Require.NotNull(delayer);
            // A null factory gives null through ?., and Require.NotNull then rejects it like any
            // other missing dependency.
            _pulseMonitor = Require.NotNull(eventSchedulerFactory?.Create<string>(MarkActiveInstallsUnhealthy));
            _userSettingsModule = Require.NotNull(userSettingsModule);
            _ioOperations = Require.NotNull(ioOperations);
            _hypervisorModuleRef = Require.NotNull(hypervisorModuleRef);
            _androidUserControllerScope = Require.NotNull(androidUserControllerScope);
            _recorderModuleRef = Require.NotNull(recorderModuleRef);
            _appLibraryModuleStateRef = Require.NotNull(appLibraryModuleStateRef);
            _androidGameLibraryUtils = Require.NotNull(androidGameLibraryUtils);
            _graphicsSettingsAdapterResolvable = Require.NotNull(graphicsSettingsAdapterResolvable);
            _singleLibraryAppScopeFactory = Require.NotNull(singleLibraryAppScopeFactory);
            _appLibraryRecorderWrapperFactory = Require.NotNull(appLibraryRecorderWrapperFactory);
            _acquisitionResolver = Require.NotNull(acquisitionResolver);
            _installIntentAttributesManager = Require.NotNull(installIntentAttributesManager);
            _appSessionMonitorUtils = Require.NotNull(appSessionMonitorUtils);

            // Child scopes observe this copy rather than the user controller's state directly;
            // ObserveUserStateAsync explains the timing.
            _androidUserStateForChildScopes = new MutableObservable<AndroidUsersState.Types.AndroidUser>();
        }

        /// <summary>
        /// Waits for the flags controller, the user settings controller and the Android user
        /// controller through AddGuardiansAsync, then takes the account controller and the library
        /// id from the user controller. The recorder wrapper has to exist before
        /// SanitizeCachedStateOnStartup, because each rebuilt scope is handed that wrapper.
        /// </summary>
        protected override async Task OnActivatingAsync()
        {
            (
                    _phenotypeFlagsController,
                    _userSettingsController,
                    _androidUserController) =
                await AddGuardiansAsync(
                    _phenotypeModule.FlagsController,
                    _userSettingsModule.Controller,
                    _androidUserControllerScope);
            _accountController = _androidUserController.AccountController;

            // The image cache directory and the per-package cached image paths are all derived
            // from this id.
            _appLibraryId = AppLibraryId.DangerousFromAndroidUserToken(_androidUserController.Token);

            var accountRecorderLogger = _recorderModuleRef.GetAccountRecorderLogger(_accountController);
            _appLibraryRecorderWrapper = _appLibraryRecorderWrapperFactory.Create(
                _userSettingsController,
                _phenotypeFlagsController,
                accountRecorderLogger,
                Google.Play.Games.Metrics.AppInstallDetails.Types.AppType.Android,
                _appLibraryModuleStateRef,
                3, // app library version: AndroidGameLibrary is version 3 (AppLibraryModule.AppLibraryVersion3)
                _installIntentAttributesManager);

            SanitizeCachedStateOnStartup();
        }

        /// <summary>
        /// Completes only after all three loops have ended. The loops stop when InvalidationToken
        /// is cancelled or IsValid turns false.
        /// </summary>
        protected override Task OnActiveAsync() =>
            Task.WhenAll(GetOnActiveTasks());

        private IEnumerable<Task> GetOnActiveTasks()
        {
            // Task.WhenAll enumerates this sequence, so each loop starts when it is yielded, the
            // emulator observer first.
            yield return ObserveEmulatorStateAsync();
            yield return RunPeriodicMaintenanceAsync();
            yield return ObserveUserStateAsync();
        }

        /// <summary>
        /// Each cycle queues a metadata fetch (only if a flag needs metadata) and a controls fetch
        /// for every mapped scope, then sleeps until 24 hours after the time the fetches were
        /// queued. The fetches are only queued, not awaited, so a slow gateway call does not shift
        /// the schedule. For example, queuing at 08:00 UTC puts the next cycle at 08:00 UTC the
        /// next day.
        /// </summary>
        private async Task RunPeriodicMaintenanceAsync()
        {
            while (IsValid)
            {
                if (IsGameMetadataFetchingEnabled())
                {
                    TriggerDailyGameMetadataFetch();
                }
                TriggerDailyGameControlsFetch();
                var fetchGameMetadataTriggeredTime = _clock.UtcNow;
                await _delayer.DelayUntil(fetchGameMetadataTriggeredTime + TimeSpan.FromHours(24), InvalidationToken);
            }
        }

        /// <summary>
        /// Exposes the tail of each fetch chain so tests can await everything queued so far.
        /// </summary>
        Task IAndroidGameLibraryControllerTestInterface.FetchGameMetadataTask => _fetchGameMetadataTask;

        Task IAndroidGameLibraryControllerTestInterface.FetchGameControlsTask => _fetchGameControlsTask;

        IAsyncObservableTestInterface<AndroidUsersState.Types.AndroidUser> IAndroidGameLibraryControllerTestInterface.AndroidUserStateForChildScopes =>
            _androidUserStateForChildScopes.ForTests;

        /// <summary>
        /// Writes an app straight into persisted state and replaces any entry with the same package
        /// name. Unlike CreateSingleAppScope, it creates no scope and queues no fetches.
        /// </summary>
        void IAndroidGameLibraryControllerTestInterface.AddAppToLibrary(SingleApp app) =>
            _androidGameLibraryStateObservableRef.Mutate(state =>
            {
                state.AndroidGames[app.PackageName] = app;
                return true;
            });

        /// <summary>
        /// For each user update: add scopes for new installed packages, then for progressing
        /// install sessions, then republish the user to child scopes.
        /// </summary>
        private async Task ObserveUserStateAsync()
        {
            // Note: we intentionally do not want to pass in battlestar user's invalidation token,
            // because some parts of the app library lives beyond battlestar user's lifecycle.
            await foreach (var (_, androidUser) in _androidUserController.AndroidUserState.AllChangesAsync(
                               InvalidationToken))
            {
                if (androidUser.PcsAndroidUserState == null)
                {
                    // abort this current iteration since the android user state hasn't beeen updated yet
                    continue;
                }

                ProcessEmulatorInstalledApps(androidUser.PcsAndroidUserState.Apps);
                // A null sessions object makes the lifted comparison false, so it is skipped just
                // like an empty session list.
                if (androidUser.PcsAndroidUserState.AndroidInstallSessions?.InstallSessions.Count > 0)
                {
                    // Installed apps are passed in as well so that sessions for preinstalled
                    // untracked system apps can be filtered out.
                    ProcessEmulatorInstallingApps(
                        androidUser.PcsAndroidUserState.AndroidInstallSessions,
                        androidUser.PcsAndroidUserState.Apps);
                }

                _androidUserStateForChildScopes.Commit(androidUser);
            }
        }

        /// <summary>
        /// Rebuilds a scope for every cached app. A user install that was requested or still
        /// running when the service stopped is put back to InstallRequested on the cached proto
        /// itself before its scope is built. Orphaned cached images are deleted last.
        /// </summary>
        private void SanitizeCachedStateOnStartup()
        {
            var androidGames = _androidGameLibraryStateObservableRef.GetCurrentState().AndroidGames;
            _log.Info($"Cache restored {androidGames.Count} packages");
            foreach (var singleApp in androidGames.Values)
            {
                // The ?. with == true treats an app with no user install record as neither
                // requested nor installing.
                if (singleApp.UserInitiatedInstall?.IsInstallRequestedOrInstalling() == true)
                {
                    singleApp.UserInitiatedInstall.Status = UserInitiatedInstall.Types.Status.InstallRequested;
                }

                // CreateSingleAppScope writes the app back through a mutation, which stores the
                // status change above. Metadata is skipped here, but the maintenance loop's first
                // cycle, which runs right after activation, fetches it for every scope.
                TrackExistingApp(singleApp, skipMetadata: true).CleanUpSavedStateOnServiceStartup();
            }

            CleanupGameMetadataCachedImages();
        }

        /// <summary>
        /// Returns the mapped scope even if it is no longer valid. CancelInstall relies on this;
        /// the other callers use TryGetValidAppScope.
        /// </summary>
        private bool TryGetAppScope(
            string packageName,
            [MaybeNullWhen(false)] out SingleLibraryAppScope appScope)
        {
            if (_appScopeMapping.TryGetValue(packageName, out var appScopeView))
            {
                appScope = appScopeView.Scope;
                return true;
            }

            appScope = null;
            return false;
        }

        /// <summary>
        /// Treats a mapped scope that is no longer valid the same as a missing one.
        /// </summary>
        private bool TryGetValidAppScope(
            string packageName,
            [MaybeNullWhen(false)] out SingleLibraryAppScope appScope)
        {
            if (TryGetAppScope(packageName, out appScope) && appScope.IsValid)
            {
                return true;
            }

            appScope = null;
            return false;
        }

        /// <summary>
        /// Returns false with only a warning when the system is incompatible. A missing package
        /// name is recorded as an attempt plus a failure and then rethrown. Otherwise it resolves
        /// acquisition, builds an InstallRequested SingleApp and sends the request through the
        /// package's scope. If a valid scope already exists, CreateSingleAppScope returns that
        /// scope and the new SingleApp is never stored.
        /// </summary>
        public async Task<bool> InstallAsync(InstallGameRequest request)
        {
            if (await SystemIsCompatibleAsync() == false)
            {
                _log.Warn($"Not installing game as system is not compatible");
                return false;
            }

            string packageName;
            Scoped<IAuthenticatedAccountController> authenticatedAccountScope;
            try
            {
                packageName = Require.NotEmpty(
                    request?.PackageName,
                    "AppLibrary: Invalid install request specified: missing package name");
            }
            catch
            {
                // There is no scope to supply an attempt id, so a new GUID links the attempt
                // record and the failure record.
                var attemptId = Guid.NewGuid().ToString();
                _appLibraryRecorderWrapper.LogInstallAttempt(
                    null,
                    attemptId,
                    AttemptEventSourceWrapper.Types.AttemptEventSource.HpeLauncher,
                    request?.DebugRequest ?? false,
                    request?.DeriveAcquisitionState(),
                    null,
                    null);
                _appLibraryRecorderWrapper.LogInstallFailure(
                    FailureReasonWrapper.Types.FailureReason.InvalidInstallRequest,
                    null,
                    attemptId,
                    request?.DebugRequest ?? false,
                    request?.DeriveAcquisitionState(),
                    null,
                    null);
                // Rethrows the Require.NotEmpty exception after logging. UpdateGameAsync returns
                // false in the same case instead.
                throw;
            }

            authenticatedAccountScope = _accountController.GetAuthenticatedScope();
            // Acquisition is resolved before anything is written, so if it throws, nothing is
            // added to the library.
            await _acquisitionResolver.ResolveGameInstallAcquisitionAsync(request, authenticatedAccountScope);

            var singleApp = new SingleApp
            {
                PackageName = packageName,
                UserInitiatedInstall = new UserInitiatedInstall
                {
                    Status = UserInitiatedInstall.Types.Status.InstallRequested,
                    Request = request,
                },
            };
            return await CreateSingleAppScope(singleApp).SendInstallRequestAsync(
                request,
                AttemptEventSourceWrapper.Types.AttemptEventSource.HpeLauncher);
        }

        public Scope AsScope => this;

        /// <summary>
        /// Answers from persisted state, not from the scope map. A package with no entry counts as
        /// not installed.
        /// </summary>
        public bool IsAppInstalled(string packageName) =>
            _androidGameLibraryStateObservableRef.GetCurrentState().AndroidGames.TryGetValue(packageName,
                out var app) && app.IsInstalled();

        /// <summary>
        /// Callers get an invalidated handle instead of null when there is no valid scope.
        /// </summary>
        public Scoped<ISingleLibraryAppController> GetAppController(string packageName) =>
            TryGetValidAppScope(packageName, out var appScope)
                ? appScope.ScopedController()
                : Scoped<ISingleLibraryAppController>.Invalidated;

        /// <summary>
        /// Returns one of three outcomes: an installed package is logged as ignored and returns
        /// true; a mapped scope, valid or not, gets the cancel and returns true; an unmapped
        /// package is logged as ignored and returns false. A missing package name is logged and
        /// rethrown.
        /// </summary>
        public bool CancelInstall(CancelInstallRequest request)
        {
            _log.Info($"Received cancel install request for {request?.PackageName}.");
            string packageName;
            try
            {
                packageName = Require.NotEmpty(
                    request?.PackageName,
                    "AppLibrary: Invalid cancel install request specified: missing package name");
            }
            catch
            {
                _appLibraryRecorderWrapper.LogCancelInstallAttemptWithoutDownloadPercentage(null);
                _appLibraryRecorderWrapper.LogCancelInstallFailure(
                    FailureReasonWrapper.Types.FailureReason.InvalidCancelRequest,
                    null,
                    null);
                throw;
            }

            // The installed check runs first, so a cancel for an installed package never reaches
            // its scope.
            if (IsAppInstalled(packageName))
            {
                _appLibraryRecorderWrapper.LogCancelInstallAttemptWithoutDownloadPercentage(packageName);
                _appLibraryRecorderWrapper.LogCancelInstallIgnored(packageName,
                    CancelIgnoredReasonWrapper.Types.CancelIgnoredReason.AlreadyInstalled);
                _log.Info($"Package ({packageName}) is already installed");
                return true;
            }

            // This is TryGetAppScope, not the valid-only variant, so a scope that is still mapped
            // but no longer valid still gets the cancel.
            if (TryGetAppScope(packageName, out var appScope))
            {
                appScope.CancelInstall(request);
                return true;
            }

            _log.Warn($"Attempting cancel install for {packageName} without existing scope.");
            _appLibraryRecorderWrapper.LogCancelInstallAttemptWithoutDownloadPercentage(packageName);
            _appLibraryRecorderWrapper.LogCancelInstallIgnored(packageName,
                CancelIgnoredReasonWrapper.Types.CancelIgnoredReason.ScopeNotTracked);
            return false;
        }

        /// <summary>
        /// A missing package name returns false instead of throwing. Only a valid scope gets the
        /// update; any other package is recorded as ignored with the not-installed reason.
        /// </summary>
        public async Task<bool> UpdateGameAsync(UpdateGameRequest request)
        {
            if (await SystemIsCompatibleAsync() == false)
            {
                _log.Warn($"Not updating game as system is not compatible");
                return false;
            }

            _log.Info($"Received update game request for {request?.PackageName}.");
            string packageName;
            try
            {
                packageName = Require.NotEmpty(
                    request?.PackageName,
                    "AppLibrary: Invalid update game request specified: missing package name");
            }
            catch
            {
                _appLibraryRecorderWrapper.LogManualGameUpdateAttempt(null);
                _appLibraryRecorderWrapper.LogManualGameUpdateFailure(
                    FailureReasonWrapper.Types.FailureReason.InvalidUpdateGameRequest,
                    null);
                return false;
            }

            if (!TryGetValidAppScope(packageName, out var appScope))
            {
                _log.Warn($"Update request received for an app that is not tracked: {packageName}");
                _appLibraryRecorderWrapper.LogManualGameUpdateAttempt(packageName);
                _appLibraryRecorderWrapper.LogManualGameUpdateIgnored(
                    UpdateIgnoredReasonWrapper.Types.UpdateIgnoredReason.UpdateIgnoredNotInstalled,
                    packageName);
                return false;
            }

            return await appScope.SendUpdateRequestAsync(request);
        }

        /// <summary>
        /// The launch runs through WhenActive, so it only runs while this library is active, and
        /// forceLaunch stays false on this path.
        /// </summary>
        public async Task<LaunchGameResult> LaunchAsync(LaunchGameRequest request)
        {
            return await WhenActive().AsyncReturn(_ => LaunchImplAsync(request));
        }

        /// <summary>
        /// Maps the outcomes: a null request gives a failure; no valid scope gives success with app
        /// not installed; an accepted launch gives launch initiated after the hypervisor controller
        /// is told a game launched; a declined launch gives Busy.
        /// </summary>
        private async Task<LaunchGameResult> LaunchImplAsync(LaunchGameRequest request, bool forceLaunch = false)
        {
            if (request == null)
            {
                _log.Info($"Invalid launch request: request is null");
                return LaunchGameResult.LaunchGameFailure;
            }

            if (!TryGetValidAppScope(request.PackageName, out var appScope))
            {
                _log.Info($"Invalid launch request specified: {request.PackageName} not tracked");
                return LaunchGameResult.LaunchGameSuccessAppNotInstalled;
            }

            if (await appScope.LaunchAsync(request, forceLaunch))
            {
                WhenActive(_hypervisorModuleRef.Controller).BlockingCall(
                    c => c.TrySetSuccessfullyLaunchedAndroidGame());
                return LaunchGameResult.LaunchGameOnLaunchInitiated;
            }

            return LaunchGameResult.Busy;
        }

        /// <summary>
        /// The lock makes reading and replacing the task field one step. Without it, two callers
        /// could chain onto the same previous task and one link would be lost.
        /// </summary>
        private void QueueFetchGameMetadataAndCacheSecondaryData(
            IEnumerable<SingleLibraryAppScope> appScopes)
        {
            using var l = Lock.On(this);
            _fetchGameMetadataTask = _fetchGameMetadataTask.ContinueWithAsync(() =>
                FetchGameMetadataAndCacheSecondaryDataAsync(appScopes));
        }

        /// <summary>
        /// Keeps only the scopes that want metadata and sends one gateway request with all their
        /// package names under the account's authenticated scope, then gives each scope its own
        /// entry. Matched entries are removed from the dictionary, so whatever is left afterwards
        /// was not asked for. For example, asking for a and b and receiving b and c logs a as
        /// missing and c as unexpected.
        /// </summary>
        private async Task FetchGameMetadataAndCacheSecondaryDataAsync(
            IEnumerable<SingleLibraryAppScope> appScopes)
        {
            // ToList fixes the chosen scopes once. They are enumerated twice below, for the
            // request and for the replies.
            var gameScopes = appScopes.Where(scope => scope.ShouldFetchMetadata()).ToList();
            if (gameScopes.Count == 0)
            {
                return;
            }

            var responseGameMetadata =
                await WhenActive(_accountController.GetAuthenticatedScope()).AsyncReturn(
                    (authenticatedAccountController, _) =>
                        _gatewayClientModuleRef.GetGameMetadataAsync(
                            gameScopes.Select(scope => scope.PackageName),
                            authenticatedAccountController,
                            InvalidationToken));

            // Enumerable.ToDictionary throws if the response names the same package twice, which
            // ends this fetch.
            var responseGameMetadataDict = responseGameMetadata.ToDictionary(
                responseGameMetadata => responseGameMetadata.PackageName);

            await Task.WhenAll(
                gameScopes.Select(gameScope =>
                {
                    var packageName = gameScope.PackageName;
                    if (!responseGameMetadataDict.TryGetValue(packageName, out var gameMetadata))
                    {
                        _log.Warn($"Game metadata for {packageName} not present in response");
                        _appLibraryRecorderWrapper.LogGameMetadataFetchFailure(
                            GameMetadataFetchFailureReasonWrapper.Types.GameMetadataFetchFailureReason
                                .PackageNotInResponse,
                            packageName);
                        return Task.CompletedTask;
                    }

                    // The removal happens synchronously while WhenAll enumerates the lambdas,
                    // before each scope's async work starts. By the time the loop below runs, the
                    // dictionary holds only unrequested packages.
                    responseGameMetadataDict.Remove(packageName);
                    return gameScope.ProcessMetadataAsync(gameMetadata);
                }));

            foreach (var unexpectedGameMetadata in responseGameMetadataDict.Values)
            {
                _log.Warn($"Game metadata response contained unexpected package", $"{unexpectedGameMetadata.PackageName}");
                _appLibraryRecorderWrapper.LogGameMetadataFetchFailure(
                    GameMetadataFetchFailureReasonWrapper.Types.GameMetadataFetchFailureReason.UnexpectedPackage,
                    unexpectedGameMetadata.PackageName);
            }
        }

        /// <summary>
        /// Deletes every file in the image cache directory that is not a cached image path of some
        /// package in persisted state. It does nothing when neither metadata flag is on or the
        /// directory is missing. If the directory cannot be listed, the cleanup stops; if one file
        /// cannot be deleted, that is logged and the remaining files are still tried.
        /// </summary>
        private void CleanupGameMetadataCachedImages()
        {
            if (!IsGameMetadataFetchingEnabled())
            {
                return;
            }

            if (!_ioOperations.DirectoryExists(_androidGameLibraryUtils.GetAppImagesCachePath(_appLibraryId)))
            {
                return;
            }

            HashSet<string> appImageCachePaths = new HashSet<string>();
            try
            {
                var allFilesInCache = _ioOperations.EnumerateFiles(_androidGameLibraryUtils.GetAppImagesCachePath(_appLibraryId));
                foreach (var file in allFilesInCache)
                {
                    appImageCachePaths.Add(file);
                }
            }
            catch (Exception ex)
            {
                _log.Warn($"Unable to read image cache names for deletion: {ex}");
                _appLibraryRecorderWrapper.LogGameMetadataCleanupFailure(
                    GameMetadataCleanupFailureReasonWrapper.Types.GameMetadataCleanupFailureReason.UnknownError);
                return;
            }

            // Matching is by exact string, so GetCachedImagePaths must give paths in the same form
            // that EnumerateFiles returns.
            appImageCachePaths.ExceptWith(_androidGameLibraryStateObservableRef.GetCurrentState().AndroidGames.Keys
                .SelectMany(key => _androidGameLibraryUtils.GetCachedImagePaths(key, _appLibraryId)));
            foreach (string imageCachePath in appImageCachePaths)
            {
                try
                {
                    _ioOperations.DeleteFile(imageCachePath);
                }
                catch (Exception ex)
                {
                    _log.Warn($"Unable to delete image file: {ex}");
                    _appLibraryRecorderWrapper.LogGameMetadataCleanupFailure(
                        GameMetadataCleanupFailureReasonWrapper.Types.GameMetadataCleanupFailureReason.FileDeletionFailed);
                }
            }
        }

        /// <summary>
        /// Deletes the package's subfolder under the graphics texture cache path. Every exception,
        /// including one from resolving the graphics adapter, is logged and swallowed.
        /// </summary>
        private async Task CleanupTextureCache(string packageName)
        {
            try
            {
                var textureCachePath = Path.Combine(await GetTextureCachePathAsync(), packageName);
                if (_ioOperations.DirectoryExists(textureCachePath))
                {
                    _log.Info($"Deleting texture cache for {packageName} at {textureCachePath}");
                    _ioOperations.DeleteDirectory(textureCachePath, recursive: true);
                }
            }
            catch (Exception ex)
            {
                _log.Warn($"Failed to delete texture cache for {packageName}: {ex}");
            }
        }

        /// <summary>
        /// Chains controls fetches the same way metadata fetches are chained, under the same lock
        /// but on their own task.
        /// </summary>
        private void QueueFetchGameControls(IEnumerable<SingleLibraryAppScope> appScopes)
        {
            using var l = Lock.On(this);
            _fetchGameControlsTask = _fetchGameControlsTask.ContinueWithAsync(() =>
                FetchGameControlsAsync(appScopes));
        }

        /// <summary>
        /// Skips scopes that do not want metadata and packages whose settings record
        /// ControlsLevelupResetDone. With the flag off, every other package is fetched. With it on,
        /// a package is skipped only when its saved input map parses and its origin is UserCustom.
        /// For example: flag on and no setting gives true; flag on with a custom map gives false.
        /// </summary>
        private bool ShouldFetchGameControls(SingleLibraryAppScope scope, bool disableCheckIfUserHasCustomControls)
        {
            if (!scope.ShouldFetchMetadata())
            {
                return false;
            }

            var gameSetting = _userSettingsController.GetGameSetting(scope.PackageName);
            if (gameSetting?.ControlsLevelupResetDone == true)
            {
                return false;
            }

            if (!disableCheckIfUserHasCustomControls)
            {
                return true;
            }

            // No saved setting means there are no custom controls to keep.
            if (gameSetting is null)
            {
                return true;
            }

            var userInputMap = InputMapUtil.ParseInputMap(gameSetting.InputMap);
            // Skip fetching if user has already accepted level up or has custom controls
            if (userInputMap != null && InputMapUtil.CalculateOrigin(userInputMap) == InputMapDetails.Types.Origin.UserCustom)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds one id per eligible scope, fetches controls for all of them in one gateway call,
        /// filters the replies, and writes every accepted map into user settings as a single
        /// ChangeUserSettingsRequest. Each accepted map is converted with the 16:9 ratio and stored
        /// as the package's ProvidedInputMap.
        /// </summary>
        private async Task FetchGameControlsAsync(IEnumerable<SingleLibraryAppScope> appScopes)
        {
            // Read once per fetch, so a flag change affects the next fetch, not one already
            // running.
            var disableCheckIfUserHasCustomControls =
                _phenotypeFlagsController.Flags.AdvancedControlsFeature.DisableProvidedControlsCheckIfUserHasCustomControls;
            var gameControlIds = appScopes
                .Where(scope => ShouldFetchGameControls(scope, disableCheckIfUserHasCustomControls))
                .Select(GenerateGameControlsRequestData)
                .ToList();
            if (gameControlIds.Count == 0)
            {
                return;
            }

            var authenticatedAccountScope = _accountController.GetAuthenticatedScope();

            // Bound the get-controls call by invalidation of both the account
            // scope (account removed) and this scope (library shutdown). Using
            // the account scope as the upper scope arg alone leaves the call
            // unbounded by library invalidation during a slow/hung response.
            var gameControlsData = await WhenActive(authenticatedAccountScope).AsyncReturn(
                (authenticatedAccountController, accountInvalidationToken) =>
                {
                    // The linked token is cancelled when either the account scope or this library
                    // is invalidated.
                    using var linkedTokenSource = LinkedCancellationToken.Create(accountInvalidationToken, InvalidationToken);
                    return _gatewayClientModuleRef.GetGameControlsAsync(
                        gameControlIds,
                        authenticatedAccountController,
                        linkedTokenSource.Token);
                });
            // The flag is a comma-separated string, and each entry is trimmed, so "a, b" blocks a
            // and b.
            var impactMeasurementPackageBlocklist = _phenotypeFlagsController.Flags.AdvancedControlsFeature.ImpactMeasurementPackageBlocklist
                .Split(',')
                .Select(packageName => packageName.Trim())
                .ToHashSet();
            var ignoreProvidedControlsForUnsupportedAspectRatios =
                _phenotypeFlagsController.Flags.AdvancedControlsFeature.IgnoreProvidedControlsForUnsupportedAspectRatios;

            // Resolve host aspect ratio once, outside the per-game apply lambda.
            var hostAspectRatio = GetHostAspectRatio();
            // Each accepted reply becomes one GameSetting that holds only the package name and the
            // serialized provided map.
            var request = new ChangeUserSettingsRequest
            {
                UserSettings =
                {
                    gameControlsData
                        .Where(gameControlsData => ShouldApplyFetchedInputMap(
                            gameControlsData,
                            impactMeasurementPackageBlocklist,
                            ignoreProvidedControlsForUnsupportedAspectRatios,
                            hostAspectRatio))
                        .Select(gameControlsData => new ChangeUserSettingsRequest.Types.UserSetting
                        {
                            GameSetting = new GameSetting
                            {
                                PackageName = gameControlsData.PackageName,
                                ProvidedInputMap = InputMapUtil.ConvertInputMap(
                                    gameControlsData.InputMap,
                                    // All android inputmaps would be specified in 16:9
                                    // in the cache request sent to gateway
                                    Protos.ScreenAspectRatio.AspectRatioSixteenByNine).ToByteString()
                            }
                        })
                }
            };
            _userSettingsController.ProcessChangeUserSettingsRequest(request);
        }

        /// <summary>
        /// Checks run in order: the blocklist always rejects; with the aspect-ratio flag off,
        /// everything else is applied; with it on, an unknown host ratio is applied; otherwise the
        /// map needs a 16:9 layout or one matching the host. For example, a 21:9 host and a map
        /// with only a 4:3 layout gives false.
        /// </summary>
        private bool ShouldApplyFetchedInputMap(
            GameControlsData gameControlsData,
            IEnumerable<string> impactMeasurementPackageBlocklist,
            bool ignoreProvidedControlsForUnsupportedAspectRatios,
            ScreenAspectRatio hostAspectRatio)
        {
            if (impactMeasurementPackageBlocklist.Contains(gameControlsData.PackageName))
            {
                return false;
            }

            if (!ignoreProvidedControlsForUnsupportedAspectRatios)
            {
                return true;
            }

            // If the host aspect ratio is unspecified, we cannot determine whether the provided input map
            // is compatible, so we default to applying it to maintain backwards compatibility.
            if (hostAspectRatio == ScreenAspectRatio.Unspecified)
            {
                return true;
            }

            // Apply the provided input map if it has a layout for 16:9 (the default fallback)
            // or if it has a layout matching the host's aspect ratio.
            return InputMapUtil.HasLayoutForAspectRatio(
                       gameControlsData.InputMap,
                       ScreenAspectRatio.AspectRatioSixteenByNine) ||
                   InputMapUtil.HasLayoutForAspectRatio(
                       gameControlsData.InputMap,
                       hostAspectRatio);
        }

        // Resolve the screen aspect ratio of the currently configured host display.
        private ScreenAspectRatio GetHostAspectRatio()
        {
            // Passes IntPtr.Zero to get the actual screen size. A missing size, a zero or negative
            // size, or one of the three caught exception types gives Unspecified, which
            // ShouldApplyFetchedInputMap treats as apply. Any other exception propagates and ends
            // the controls fetch.
            try
            {
                var actualScreenSizeProto = _appSessionMonitorUtils.GetActualScreenSize(IntPtr.Zero);
                if (actualScreenSizeProto is { Width: > 0, Height: > 0 })
                {
                    var displaySizeProto = new Google.Hpe.Service.V1.DisplaySize
                    {
                        Width = actualScreenSizeProto.Width,
                        Height = actualScreenSizeProto.Height,
                    };
                    // AndroidDisplay derives a display ratio from the size, and that ratio is then
                    // mapped below.
                    var androidDisplay = new AndroidDisplay(displaySizeProto);

                    return MapDisplayRatioToScreenAspectRatio(androidDisplay.DisplayRatio);
                }
            }
            catch (Exception ex) when
                (ex is ExternalException or InvalidOperationException or ScopeInvalidatedException)
            {
                _log.Warn($"Failed to query host screen size for aspect ratio check: {ex}");
            }

            return ScreenAspectRatio.Unspecified;
        }

        /// <summary>
        /// Any ratio not listed, 16:9 included, maps to 16:9.
        /// </summary>
        private static ScreenAspectRatio MapDisplayRatioToScreenAspectRatio(
            KiwiVmState.Types.DisplayRatio displayRatio) =>
            displayRatio switch
            {
                KiwiVmState.Types.DisplayRatio._4By3 => ScreenAspectRatio.AspectRatioFourByThree,
                KiwiVmState.Types.DisplayRatio._18By9 => ScreenAspectRatio.AspectRatioEighteenByNine,
                KiwiVmState.Types.DisplayRatio._21By9 => ScreenAspectRatio.AspectRatioTwentyOneByNine,
                KiwiVmState.Types.DisplayRatio._16By10 => ScreenAspectRatio.AspectRatioSixteenByTen,
                _ => ScreenAspectRatio.AspectRatioSixteenByNine,
            };

        /// <summary>
        /// Sends just the package name when no provided map is stored. Otherwise it parses the
        /// stored map and copies its version string, provider and unique id into the request. If
        /// the stored bytes fail to parse, Protobuf throws here and the whole controls fetch is
        /// aborted.
        /// </summary>
        private GameControlsId GenerateGameControlsRequestData(SingleLibraryAppScope appScope)
        {
            GameControlsId gameControlsId = new GameControlsId
            {
                PackageName = appScope.PackageName
            };
            var gameSetting = _userSettingsController.GetGameSetting(appScope.PackageName);
            if (gameSetting?.HasProvidedInputMap != true)
            {
                return gameControlsId;
            }

            var existingProtoInputMap = Protos.InputMap.Parser.ParseFrom(gameSetting.ProvidedInputMap);
            var previousInputMapId = existingProtoInputMap.InputMapId;
            gameControlsId.InputIdentifier = new Google.Hpe.Shared.V1.InputIdentifier
            {
                VersionString = previousInputMapId.VersionString,
                InputProvider = previousInputMapId.InputProvider,
                UniqueId = previousInputMapId.UniqueId
            };
            return gameControlsId;
        }

        /// <summary>
        /// The first call on this library schedules the pulse with the default delay, whatever the
        /// type. Later calls push the deadline out by the healthy delay only for InstallationUpdate
        /// and leave it alone for other types. If the delay runs out, MarkActiveInstallsUnhealthy
        /// gets the last package passed in.
        /// </summary>
        public void ObservedInstallActivity(string packageName, ObservationType type)
        {
            if (!_observedOneInstall.GetAndSet(true))
            {
                _pulseMonitor.RescheduleEvent(_androidGameLibraryUtils.DefaultPulseDelay, packageName);
                return;
            }

            switch (type)
            {
                case ObservationType.InstallationUpdate:
                    _pulseMonitor.RescheduleEvent(_androidGameLibraryUtils.HealthyPulseDelay, packageName);
                    break;
            }
        }

        /// <summary>
        /// Asks every mapped scope, valid or not, to handle the timeout, and counts the ones that
        /// report unhealthy. At most one error dialog is shown however many there are. The package
        /// name is only used for logging.
        /// </summary>
        private void MarkActiveInstallsUnhealthy(string lastSeenPackage)
        {
            var unhealthyPackageCount = 0;
            foreach (var scope in _appScopeMapping.Values.Select(sasv => sasv.Scope))
            {
                if (scope.ProcessTimeout())
                {
                    unhealthyPackageCount++;
                }
                else
                {
                    // We only check error condition one more time when there is a pulse timeout
                    // so that the activity can be detected.
                    _log.Info($"Pulse timeout detected but attempting one more time for pkg",
                        $"{scope.PackageName}");
                }
            }

            if (unhealthyPackageCount > 0)
            {
                _log.Info($"MarkActiveInstallsUnhealthy found {unhealthyPackageCount} unhealthy packages. Last seen",
                    $"activity on package {lastSeenPackage}");
                AppLibraryDialogHelper.ShowErrorDialog(_dialogServiceRef, StringResources.GameInstallErrorTitle, StringResources.TryAgainErrorText);
            }
        }

        /// <summary>
        /// Logging wrapper around CreateSingleAppScope for apps that come from the cache, from the
        /// emulator's installed list, or from an install session.
        /// </summary>
        private SingleLibraryAppScope TrackExistingApp(SingleApp singleApp, bool skipMetadata = false)
        {
            _log.Info($"Tracking existing app {singleApp.PackageName} in state {singleApp.StateCase}.");
            return CreateSingleAppScope(singleApp, skipMetadata);
        }

        /// <summary>
        /// Holds the state's SyncRoot lock for the whole check and create, so two callers for the
        /// same package end up with one scope. It returns any valid scope already mapped; otherwise
        /// it writes the app into state, splits off an observable for that entry, creates the child
        /// scope on it, starts watching its changes, adopts it into the map and queues fetches.
        /// </summary>
        private SingleLibraryAppScope CreateSingleAppScope(SingleApp singleApp, bool skipMetadata = false)
        {
            using var l = Lock.On(_androidGameLibraryStateObservableRef.SyncRoot);

            if (TryGetValidAppScope(singleApp.PackageName, out var existing))
            {
                _log.Warn($"Returning existing valid scope for package {singleApp.PackageName}");
                return existing;
            }

            var packageName = singleApp.PackageName;
            // The entry is written first so the split observable's selector finds it. An entry
            // left behind by an invalid scope is overwritten.
            using (_androidGameLibraryStateObservableRef.Mutate(out var libraryState))
            {
                libraryState.AndroidGames[packageName] = singleApp;
            }

            // control the observable for this app
            var singleAppObservable = _androidGameLibraryStateObservableRef
                .SplitControl(
                    state => state.AndroidGames[packageName],
                    null,
                    (_, _) =>
                    {
                        // The callback given to SplitControl removes the package's scope and
                        // stamps the library's modification time inside one mutation of library
                        // state.
                        using var mutation = _androidGameLibraryStateObservableRef.Mutate(out var state2);
                        RemoveScope(packageName);
                        state2.LastModificationTimestampMs = _clock.UtcNow.ToUnixTimeMilliseconds();
                    });

            // control the scope for this app
            var singleLibraryAppScope =
                _singleLibraryAppScopeFactory.Create(
                    singleAppObservable,
                    this,
                    _appLibraryRecorderWrapper,
                    _androidUserController,
                    _androidUserStateForChildScopes,
                    _phenotypeFlagsController);

            // Not awaited. The watcher runs until the child scope's token is cancelled.
            ObserveSingleAppChangesAsync(packageName, singleAppObservable, singleLibraryAppScope.InvalidationToken);

            // Adopt attaches the child to this scope. The assignment replaces any invalid scope
            // still mapped under the name.
            _appScopeMapping[packageName] = Adopt(singleLibraryAppScope);
            if (!skipMetadata && IsGameMetadataFetchingEnabled())
            {
                QueueFetchGameMetadataAndCacheSecondaryData([singleLibraryAppScope]);
            }

            // Controls are queued even when metadata is skipped, though ShouldFetchGameControls
            // still requires ShouldFetchMetadata.
            QueueFetchGameControls([singleLibraryAppScope]);

            return singleLibraryAppScope;
        }

        /// <summary>
        /// Feeds every change of one app into the module-wide timestamps. Cancellation is the
        /// normal way this ends; other exceptions are logged, not rethrown, since the task is not
        /// awaited.
        /// </summary>
        private async Task ObserveSingleAppChangesAsync(
            string packageName,
            IAsyncObservable<SingleApp> singleAppObservable,
            CancellationToken cancellationToken)
        {
            try
            {
                await foreach (var singleApp in singleAppObservable.AllChangesAsync(cancellationToken))
                {
                    UpdateAppLibraryModuleStateTimestamps(singleApp);
                }
            }
            catch (OperationCanceledException)
            {
                // Handles case where user is removed, leading to the app removal and scope invalidation
                _log.Info($"Operation canceled while observing SingleApp for {packageName}.");
            }
            catch (Exception ex)
            {
                _log.Error($"Unexpected exception observing SingleApp for {packageName}: {ex}.");
            }
        }

        /// <summary>
        /// Only moves the two module timestamps forward, and commits only if one changed. Commit is
        /// switched off first, so the early return for an app with no InstalledApp throws the
        /// mutation away. For example, a stored launch time of 100 and an app launch time of 150
        /// gives 150 and a commit; an app launch time of 90 changes nothing.
        /// </summary>
        private void UpdateAppLibraryModuleStateTimestamps(SingleApp updatedApp)
        {
            using var mutation = _appLibraryModuleStateRef.Mutate(out var state);
            mutation.SetShouldCommit(false);

            if (updatedApp.InstalledApp is null)
            {
                return;
            }

            var updatedAppLaunchedTimestamp = updatedApp.DeriveLastLaunchTimestampMs();
            if (state.UserActivity == null)
            {
                // The first launch time seen creates UserActivity.
                state.UserActivity = new()
                {
                    LastGameLaunchTimestampMs = updatedAppLaunchedTimestamp
                };
                mutation.SetShouldCommit(true);
            }
            else if (state.UserActivity.LastGameLaunchTimestampMs < updatedAppLaunchedTimestamp)
            {
                state.UserActivity.LastGameLaunchTimestampMs = updatedAppLaunchedTimestamp;
                mutation.SetShouldCommit(true);
            }

            if (state.LastModificationTimestampMs < updatedApp.InstalledApp.InstalledTimestampMs)
            {
                state.LastModificationTimestampMs = updatedApp.InstalledApp.InstalledTimestampMs;
                mutation.SetShouldCommit(true);
            }
        }

        /// <summary>
        /// Called from the split observable's callback inside a library mutation. A second call for
        /// the same package only logs. After removing the scope it prunes orphaned images and
        /// starts deleting the package's texture cache, which then runs on its own.
        /// </summary>
        private void RemoveScope(string packageToRemove)
        {
            if (!_appScopeMapping.TryRemove(packageToRemove, out _))
            {
                _log.Info($"Package {packageToRemove} was not in the map.");
                return;
            }

            _log.Info($"Package {packageToRemove} removed from the map.");

            CleanupGameMetadataCachedImages();
            CleanupTextureCache(packageToRemove);
        }

        /// <summary>
        /// Tells every mapped scope about the reset and its reason, then removes the whole image
        /// cache directory.
        /// </summary>
        public void ResetLibrary(HostSystemStateWrapper.Types.HostSystemState reason)
        {
            foreach (var appScopeView in _appScopeMapping.Values)
            {
                appScopeView.Scope.OnLibraryReset(reason);
            }

            DeleteAppImagesCache();
        }

        /// <summary>
        /// Deletes the directory only when a metadata flag is on. A failed delete is logged and
        /// recorded, not thrown.
        /// </summary>
        private void DeleteAppImagesCache()
        {
            if (IsGameMetadataFetchingEnabled() &&
                _ioOperations.DirectoryExists(_androidGameLibraryUtils.GetAppImagesCachePath(_appLibraryId)))
            {
                try
                {
                    _ioOperations.DeleteDirectory(
                        _androidGameLibraryUtils.GetAppImagesCachePath(_appLibraryId),
                        recursive: true);
                }
                catch (Exception ex)
                {
                    _log.Error($"Unable to delete image cache directory: {ex}");
                    _appLibraryRecorderWrapper.LogGameMetadataCleanupFailure(
                        GameMetadataCleanupFailureReasonWrapper.Types.GameMetadataCleanupFailureReason
                            .DirectoryDeletionFailed);
                }
            }
        }

        /// <summary>
        /// _wasRetriesMarked pairs each stop with the next healthy state. The first stopping state
        /// sets it and notifies scopes, later stopping states do not notify again unless a wipe is
        /// due, and the first healthy state clears it and asks scopes to retry in-flight installs.
        /// Reasons in ReattemptStoppingReasons also trigger a retry on every stopping update that
        /// carries them.
        /// </summary>
        private async Task ObserveEmulatorStateAsync()
        {
            await foreach (var (_, emulatorState) in _emulatorModuleRef.ObservableEmulatorState.AllChangesAsync(
                               InvalidationToken))
            {
                if (emulatorState.IsRunningHealthy() && _wasRetriesMarked.CompareAndSet(true, false))
                {
                    ReattemptInFlightInstallAttempts(AttemptEventSourceWrapper.Types.AttemptEventSource
                        .EmulatorStoppingRebootSoon);
                }

                // Purge cache and delete user data on disk utilization warning
                if (emulatorState.IsStopping())
                {
                    var stoppingReason = emulatorState.Stopping.StoppingReason;
                    // With the data wipe dialog flag off, these three reasons notify scopes on
                    // every stopping update and reset the library.
                    var isHardDriveWarningWithWipe =
                        stoppingReason is
                            StoppingReason.MinimumDiskSpaceAndroidUnwritable
                            or StoppingReason.LowDiskSpaceAndroidUnwritable
                            or StoppingReason.HardDriveFull;
                    var wipeOnShutdown = isHardDriveWarningWithWipe &&
                                         !_phenotypeFlagsController.Flags.KiwiEmulatorFeature.EnableDataWipeDialog;
                    // CompareAndSet is evaluated first, so the flag is set even when a wipe also
                    // applies.
                    if (_wasRetriesMarked.CompareAndSet(false, true) || wipeOnShutdown)
                    {
                        var stoppingReasonWrapper =
                            EmulatorStoppingReason.FromEmulatorStoppingState(emulatorState.Stopping);
                        NotifyAppsAboutEmulatorShutdown(stoppingReasonWrapper);
                    }

                    if (wipeOnShutdown)
                    {
                        // Runs after the shutdown notice, so scopes get the stopping reason before
                        // the reset.
                        ResetLibrary(HostSystemStateWrapper.Types.HostSystemState.HardDriveNearlyFull);
                    }
                }

                // Checked on every stopping update, whatever _wasRetriesMarked holds, so repeated
                // updates with such a reason retry each time.
                if (emulatorState.IsStopping() &&
                    ReattemptStoppingReasons.Contains(emulatorState.Stopping.StoppingReason))
                {
                    ReattemptInFlightInstallAttempts(AttemptEventSourceWrapper.Types.AttemptEventSource
                        .DiskSpaceWarning);
                }
            }
        }

        private void NotifyAppsAboutEmulatorShutdown(EmulatorStoppingReason stoppingReason)
        {
            foreach (var scope in _appScopeMapping.Values.Select(sasv => sasv.Scope))
            {
                scope.OnEmulatorShutdown(stoppingReason);
            }
        }

        /// <summary>
        /// Adds scopes only for packages that are not mapped and pass ShouldTrackApp. Mapped
        /// packages, even those with an invalid scope, are left as they are, and packages that
        /// disappear from the list are not removed here.
        /// </summary>
        private void ProcessEmulatorInstalledApps(AndroidApps apps)
        {
            if (apps is null)
            {
                return;
            }

            foreach (var app in apps.InstalledApps)
            {
                if (!_appScopeMapping.ContainsKey(app.PackageName) && ShouldTrackApp(app))
                {
                    // We assume the app installation is successful if the app is already installed on the emulator.
                    // Since we manage <game, app> pairing ourselves (i.e. there is no mechanism to identify which games an <obb, apk> pair is related to)
                    // We rely on idempotence.
                    TrackExistingApp(new SingleApp
                    {
                        PackageName = app.PackageName,
                        InstalledApp = new LibraryApp(app)
                    });
                }
            }
        }

        /// <summary>
        /// The allow list overrides everything; otherwise system apps and disallowed packages are
        /// excluded. For example, a non-system app on the disallow list gives false, and a system
        /// app on the allow list gives true.
        /// </summary>
        private bool ShouldTrackApp(V1.App app) =>
            _androidGameLibraryUtils.SystemAppAllowList.Contains(app.PackageName) ||
            (!app.IsSystemApp && !_appDisallowList.Contains(app.PackageName));

        /// <summary>
        /// Adds scopes for progressing sessions whose package is unmapped, is not an untracked
        /// installed app, and is not disallowed. Each new scope starts as an in-progress user
        /// install whose request holds only the package name.
        /// </summary>
        private void ProcessEmulatorInstallingApps(
            AndroidInstallSessions androidInstallSessions,
            AndroidApps apps)
        {
            if (androidInstallSessions is null || apps is null)
            {
                return;
            }

            // Filter out install session for preinstalled untracked system apps
            var preinstalledUntrackedSystemAppPackageNames =
                apps.InstalledApps.Where(app => !ShouldTrackApp(app)).Select(app => app.PackageName).ToHashSet();
            foreach (var androidInstallSession in androidInstallSessions.InstallSessions)
            {
                if (!_appScopeMapping.ContainsKey(androidInstallSession.PackageName) &&
                    !preinstalledUntrackedSystemAppPackageNames.Contains(androidInstallSession.PackageName) &&
                    !_appDisallowList.Contains(androidInstallSession.PackageName) &&
                    androidInstallSession.IsInstallProgressing())
                {
                    TrackExistingApp(new SingleApp
                    {
                        PackageName = androidInstallSession.PackageName,
                        UserInitiatedInstall = new UserInitiatedInstall
                        {
                            Status = UserInitiatedInstall.Types.Status.InstallInProgress,
                            AndroidInstallSession = androidInstallSession,
                            Request = new InstallGameRequest { PackageName = androidInstallSession.PackageName },
                        },
                    });
                }
            }
        }

        /// <summary>
        /// Each mapped scope decides for itself through ReattemptInFlightInstallAttemptsIfNeeded;
        /// the source tells it why the retry was asked for.
        /// </summary>
        private void ReattemptInFlightInstallAttempts(AttemptEventSourceWrapper.Types.AttemptEventSource source)
        {
            _log.Info($"Reinitiate any install sessions after emulator reboot.");
            foreach (var scopeView in _appScopeMapping.Values)
            {
                scopeView.Scope.ReattemptInFlightInstallAttemptsIfNeeded(source);
            }
        }

        /// <summary>
        /// Either flag turns on metadata fetching, orphaned image cleanup and image cache deletion.
        /// </summary>
        private bool IsGameMetadataFetchingEnabled() =>
            _phenotypeFlagsController.Flags.AppLibraryFeature.EnableSplashScreenV2 ||
            _phenotypeFlagsController.Flags.AppLibraryFeature.EnableDownloadCompleteNotification;

        private void TriggerDailyGameMetadataFetch()
        {
            QueueFetchGameMetadataAndCacheSecondaryData(_appScopeMapping.Values.Select(scopeView => scopeView.Scope));
        }

        private void TriggerDailyGameControlsFetch()
        {
            QueueFetchGameControls(_appScopeMapping.Values.Select(scopeView => scopeView.Scope));
        }

        private Task<bool> SystemIsCompatibleAsync() =>
            _systemCompatibilityModuleRef.SystemIsCompatibleState.GetCurrentStateAsync(InvalidationToken);

        /// <summary>
        /// Unschedules the pulse first so no timeout callback runs during teardown. Only account
        /// removal deletes the image cache. It then hands the library state back to its parent with
        /// ValueTypes, or with ConstantTime on app shutdown.
        /// </summary>
        protected override void OnInvalidated()
        {
            _pulseMonitor.Unschedule();

            if (FindInvalidationReason() is AccountRemovedReason)
            {
                _log.Debug($"Invalidated because of Account removed: {_androidUserController?.Email}.");
                DeleteAppImagesCache();
            }

            // Needs to be RCMode.ValueTypes (at least) so that we don't detach from the observable immediately
            var rcMode = ReturnControlMode.ValueTypes;
            // Allow libraries and apps (within) to use the sessionRestart flag to implement circumstantial behavior
            if (FindInvalidationReason() is AppShutdownReason)
            {
                rcMode = ReturnControlMode.ConstantTime;
            }

            _androidGameLibraryStateObservableRef.ReturnControlToParent(rcMode, rcMode);
        }

        /// <summary>
        /// Resolves the graphics settings adapter on demand, reads the current settings with the
        /// three flag groups, and returns only the texture cache path. Failures reach
        /// CleanupTextureCache, which logs them.
        /// </summary>
        private async Task<string> GetTextureCachePathAsync()
        {
            var adapter = await ResolveAsync<IGraphicsSettingsAdapter, EmulatorCompatible>(
                _graphicsSettingsAdapterResolvable,
                _graphicsSettingsAdapterResolvable);
            var flags = _phenotypeFlagsController.Flags;
            return (await adapter.GetGraphicsSettingAsync(
                    flags.KiwiEmulatorFeature,
                    flags.NexusFeature,
                    flags.GfxstreamPerformanceFeature)).TextureCachePath;
        }
    }
}

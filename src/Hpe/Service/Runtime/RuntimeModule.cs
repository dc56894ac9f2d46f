/*
 * Works out the service's lifecycle stage from the combined activity of the client, the emulator,
 * the app library, app sessions, the tray icon and toasts, and the service itself, publishes that
 * stage in RuntimeModuleState, and passes each change on to other modules. The constructor maps
 * each source module's state to a small activity record and combines all six into one
 * RuntimeActivityState stream. Once the phenotype flags controller is active,
 * InitializeModuleAsync builds the LifecyclePolicy and OperateModuleAsync hooks system events and
 * starts the usage monitors. After StartMonitoring, every combined change or scheduled timer runs
 * the current evaluator, which may hand off to other evaluators. ProcessEvaluation then applies
 * the stage, may force an exit or a Phenotype refresh, queues stage notifications, and schedules
 * the next reevaluation. The policy, recorder logger and flags controller used by evaluation are
 * only assigned in InitializeModuleAsync.
 */
using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Service.AppSession;
using Google.Hpe.Service.Client;
using Google.Hpe.Service.Instances;
using Google.Hpe.Service.SelfUpdate;
using Google.Hpe.Service.Launch;
using Google.Hpe.Service.Phenotype;
using Google.Hpe.Service.V1;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Hpe.Service.Emulator;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Service.NetworkHealthcheck;
using Google.Hpe.Service.Security;
using Google.Hpe.Service.Util;
using Google.Protobuf.WellKnownTypes;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.AndroidUsers.API;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.CrashUploader.Api;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Service.Recorder.API;
using Google.Play.Games.Service.StartupPathFlags;
using Google.Play.Games.Service.Util;
using static Google.Hpe.Service.Runtime.LifecycleEvaluators;
using static Google.Hpe.Service.SystemSettings.Extensions;
using static Google.Play.Games.Observables.MutableProtoObservableExtensions;
using static Google.Play.Games.Observables.StandardOperators;
using static Google.Play.Games.Observables.StandardSubscriptionMethods;
using Google.Hpe.Service.BackgroundTrace;
using Google.Hpe.Service.SystemSettings;
using Google.Hpe.Service.SystemUtilization;
using Google.Hpe.Service.ToastNotifications;
using Google.Hpe.Service.TrayIcon;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Play.Games.Logging;
using static Google.Play.Games.Service.StartupPathFlags.IStartupPathFlagsModule;
using DiskArtifactType = Google.Play.Games.Metrics.DiskArtifactType;

namespace Google.Hpe.Service.Runtime
{
    /// <inheritdoc />
    public sealed class RuntimeModule : Module<BssStages.Visible>, IRuntimeModuleTestInterface, IRuntimeModule,
        IRuntimeModuleController, IAsyncDisposable
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        // The maximum number of times that lifecycle stage evaluation may be run to produce a final
        // lifecycle stage.
        private const int MaxEvaluationAttempts = 3;

        private readonly IClientModule _clientModule;
        private readonly IEmulatorModule _emulatorModule;
        private readonly IRecorderModule _recorderModule;
        private readonly IUserActivityDetector _userActivityDetector;
        private readonly IClock _clock;
        private readonly ILifecycleTimingsDelaysFactory _delaysFactory;
        private readonly IEventSchedulerFactory _eventSchedulerFactory;
        private readonly INetworkHealthcheckModule _networkHealthcheckModule;
        private readonly ISecurityScanModule _securityScanModule;
        /// <summary>
        /// Published lifecycle state. EvaluateRuntimeActivity writes Stage inside a Mutate call,
        /// and LogFinalLifecycleStage reads it under its SyncRoot.
        /// </summary>
        private readonly MutableProtoObservable<RuntimeModuleState> _runtimeModuleState;
        private readonly ISelfUpdateModule _selfUpdateModule;
        private readonly IExitService _exitService;
        /// <summary>
        /// Times how long the current stage has lasted. It is created stopped, so the first stage
        /// change logs an elapsed time of 0 ms; TryLogLifecycleStage restarts it on every change
        /// and LogFinalLifecycleStage stops it.
        /// </summary>
        private readonly Stopwatch _stopwatch = new Stopwatch();
        /// <summary>
        /// Built in InitializeModuleAsync and null before that; it supplies the timings and flags
        /// that evaluators and the default reevaluation delay use.
        /// </summary>
        private LifecyclePolicy _policy;
        /// <summary>
        /// Current evaluator delegate. The constructor picks it from the launch arguments, and it
        /// is replaced whenever an evaluation names a different NextEvaluator; the replacement
        /// carries over to later evaluations.
        /// </summary>
        private LifecycleEvaluator _evaluator;
        /// <summary>
        /// Source of the token for the forced refresh in flight. A new source is linked to the
        /// controller scope's invalidation token, so invalidating the scope also cancels the
        /// refresh.
        /// </summary>
        private CancellationTokenSource _phenotypeRefreshCancellationTokenSource;
        /// <summary>
        /// Tail of a chain of stage-notification tasks. Each stage change is appended with
        /// ContinueWith, so notifications for successive stages run one after another in the order
        /// the stages were set.
        /// </summary>
        private Task _setEmulatorLifecycleStageTask = Task.CompletedTask;
        /// <summary>
        /// Most recently started forced refresh. ProcessEvaluation starts a new refresh only after
        /// this one has completed, and DisposeAsync waits on it.
        /// </summary>
        private Task _tryForcePhenotypeRefreshTask = Task.CompletedTask;
        /// <summary>
        /// Set by the first StartMonitoring call so later calls return at once;
        /// OperateModuleAsync's cleanup checks it before unscheduling reevaluation.
        /// </summary>
        private AtomicBoolean _started;
        private readonly ISystemEventsListener _systemEventsListener;
        private readonly IAvailableDiskSpaceMonitor _availableDiskSpaceMonitor;
        private readonly ISystemUtilizationMonitor _systemUtilizationMonitor;
        private readonly ISystemUtilizationModule _systemUtilizationModule;
        private readonly IBattlestarEnvironment _battlestarEnvironment;
        private readonly IBackgroundTraceUploadModule _backgroundTraceUploadModule;
        private readonly IBssCrashReporter _crashReporter;
        /// <summary>
        /// Exposes this instance as IRuntimeModuleController once the flags controller scope is
        /// active and InitializeModuleAsync has run. Evaluations stop committing once it is
        /// invalidated.
        /// </summary>
        private readonly Scoped<IRuntimeModuleController> _controllerScope;

        /// <summary>
        /// Created by TryStartLogsDiskUsageMonitorAsync only when the logs-size flag is on; it
        /// stays null otherwise.
        /// </summary>
        private ISystemUsageMonitor _logsDiskUsageMonitor;
        /// <summary>
        /// Created on the first successful StartKiwiProcessUsageMonitoringAsync call and reused on
        /// later calls, with a new interval.
        /// </summary>
        private ISystemUsageMonitor _processUsageMonitor;
        private IPhenotypeFlagsController _phenotypeFlagsController;
        private IRecorderLogger _recorderLogger;
        /// <summary>
        /// Created on the first observed activity change. Until then ReevaluateStateAt has nothing
        /// to reschedule because of the null-conditional call.
        /// </summary>
        private IEventScheduler _reevaluateActivityScheduler;
        private readonly IStartupPathFlagsModule _startupPathFlagsModule;

        private readonly IAsyncObservable<ClientActivityState> _clientActivityState;
        private readonly IAsyncObservable<EmulatorActivityState> _emulatorActivityState;
        private readonly IAsyncObservable<AppLibraryActivityState> _appLibraryActivityState;
        private readonly IAsyncObservable<AppSessionActivityState> _appSessionActivityState;
        private readonly IAsyncObservable<MiscModuleActivityState> _miscModuleActivityState;
        /// <summary>
        /// Kept mutable because this class writes suspend/resume and disk-space changes into it
        /// itself, unlike the other activity streams, which are derived from module states.
        /// </summary>
        private readonly MutableProtoObservable<ServiceActivityState> _serviceActivityState;
        /// <summary>
        /// Six-way combination of the activity streams above; ObserveRuntimeActivityAsync consumes
        /// every change of it.
        /// </summary>
        private readonly IAsyncObservable<RuntimeActivityState> _runtimeActivityState;

        /// <summary>
        /// Initializes a new instance of the <see cref="RuntimeModule"/> class.
        /// </summary>
        /// <param name="appLibraryModule">The <see cref="IAppLibraryModule" /> to be used to fetch app installation data.</param>
        /// <param name="appSessionModule">The <see cref="IAppSessionModule" /> to track active sessions with.</param>
        /// <param name="clientModule">The <see cref="IClientModule" /> instance used to determine if the client is running.</param>
        /// <param name="emulatorModule">
        ///     The <see cref="IEmulatorModule" /> instance used to determine if emulator is starting or
        ///     running.
        /// </param>
        /// <param name="instancesModule">The <see cref="IInstancesModule" /> instance used to determine when emulator is booted.</param>
        /// <param name="androidUsersModule">The <see cref="IAndroidUsersModule" /> instance used to get data about <see cref="AndroidUserState" /> instances.</param>
        /// <param name="networkHealthcheckModule">The <see cref="INetworkHealthcheckModule" /> for performing <see cref="NetworkHealthcheck"/>s.</param>
        /// <param name="securityScanModule">The <see cref="ISecurityScanModule" /> for performing <see cref="SecurityScan"/>s.</param>
        /// <param name="phenotypeModule">The <see cref="IPhenotypeModule" /> for configuration flags.</param>
        /// <param name="trayIconModule">The <see cref="ITrayIconModule" /> instance used to get data about state of the accessory tray icon.</param>
        /// <param name="toastActivationModule">The <see cref="IToastActivationModule" /> instance used to get data about toast activation observed.</param>
        /// <param name="recorderModule">The <see cref="IRecorderModule"/> used to log battlestar events.</param>
        /// <param name="userActivityDetector">The <see cref="IUserActivityDetector"/> to aid in determining whether to exit the service.</param>
        /// <param name="eventSchedulerFactory">The <see cref="IEventSchedulerFactory" /> used for creating instances of <see cref="IEventScheduler" />.</param>
        /// <param name="systemEventsListener">The <see cref="ISystemEventsListener" />.</param>
        /// <param name="availableDiskSpaceMonitor">The <see cref="IAvailableDiskSpaceMonitor" />.</param>
        /// <param name="systemUtilizationMonitor">The <see cref="ISystemUtilizationMonitor"/> to start/stop monitor for system usage.</param>
        /// <param name="backgroundTraceUploadModule">The <see cref="IBackgroundTraceUploadModule" /> to notify of lifecycle changes.</param>
        /// <param name="clock">The <see cref="IClock" /> to determine timestamps.</param>
        /// <param name="delaysFactory">The <see cref="ILifecycleTimingsDelaysFactory" /> to build instances of <see cref="ILifecycleTimingsDelays" />.</param>
        /// <param name="selfUpdateModule">The <see cref="ISelfUpdateModule" /> to for subscribing to state changes.</param>
        /// <param name="bssStartTime">The <see cref="BssStartTime" />.</param>
        /// <param name="exitService">The <see cref="IExitService" />.</param>
        /// <param name="systemUtilizationModule">The <see cref="ISystemUtilizationModule"/>.</param>
        /// <param name="battlestarEnvironment">The <see cref="IBattlestarEnvironment"/>.</param>
        /// <param name="crashReporter">The <see cref="IBssCrashReporter"/>.</param>
        /// <param name="startupPathFlagsModule">The <see cref="IStartupPathFlagsModule" />.</param>
        /// <param name="launchArgs">The <see cref="LaunchArgs" />.</param>
        public RuntimeModule(
            IAppLibraryModule appLibraryModule,
            IAppSessionModule appSessionModule,
            IClientModule clientModule,
            IEmulatorModule emulatorModule,
            IInstancesModule instancesModule,
            IAndroidUsersModule androidUsersModule,
            INetworkHealthcheckModule networkHealthcheckModule,
            ISecurityScanModule securityScanModule,
            IPhenotypeModule phenotypeModule,
            ITrayIconModule trayIconModule,
            IToastActivationModule toastActivationModule,
            IRecorderModule recorderModule,
            IUserActivityDetector userActivityDetector,
            IEventSchedulerFactory eventSchedulerFactory,
            ISystemEventsListener systemEventsListener,
            IAvailableDiskSpaceMonitor availableDiskSpaceMonitor,
            ISystemUtilizationMonitor systemUtilizationMonitor,
            IBackgroundTraceUploadModule backgroundTraceUploadModule,
            IClock clock,
            ILifecycleTimingsDelaysFactory delaysFactory,
            ISelfUpdateModule selfUpdateModule,
            BssStartTime bssStartTime,
            IExitService exitService,
            ISystemUtilizationModule systemUtilizationModule,
            IBattlestarEnvironment battlestarEnvironment,
            IBssCrashReporter crashReporter,
            IStartupPathFlagsModule startupPathFlagsModule,
            LaunchArgs launchArgs)
        {
            // Several modules are only null-checked and used to build the activity streams below;
            // they are not kept in fields.
            Require.NotNull(appLibraryModule);
            Require.NotNull(appSessionModule);
            _clientModule = Require.NotNull(clientModule);
            _emulatorModule = Require.NotNull(emulatorModule);
            Require.NotNull(instancesModule);
            Require.NotNull(androidUsersModule);
            _networkHealthcheckModule = Require.NotNull(networkHealthcheckModule);
            _securityScanModule = Require.NotNull(securityScanModule);
            Require.NotNull(phenotypeModule);
            Require.NotNull(trayIconModule);
            Require.NotNull(toastActivationModule);
            _recorderModule = Require.NotNull(recorderModule);
            _userActivityDetector = Require.NotNull(userActivityDetector);
            _systemEventsListener = Require.NotNull(systemEventsListener);
            _availableDiskSpaceMonitor = Require.NotNull(availableDiskSpaceMonitor);
            _systemUtilizationMonitor = Require.NotNull(systemUtilizationMonitor);
            _backgroundTraceUploadModule = Require.NotNull(backgroundTraceUploadModule);
            _systemUtilizationModule = Require.NotNull(systemUtilizationModule);
            _battlestarEnvironment = Require.NotNull(battlestarEnvironment);
            _clock = Require.NotNull(clock);
            _delaysFactory = delaysFactory;
            _selfUpdateModule = Require.NotNull(selfUpdateModule);
            _exitService = Require.NotNull(exitService);
            _eventSchedulerFactory = Require.NotNull(eventSchedulerFactory);
            _crashReporter = Require.NotNull(crashReporter);
            _startupPathFlagsModule = Require.NotNull(startupPathFlagsModule);
            _runtimeModuleState = new MutableProtoObservable<RuntimeModuleState>(new RuntimeModuleState());
            // The To…ActivityState mapping functions read the previous value of the very field
            // being assigned here, so they guard with ?. in case they run before the assignment
            // completes.
            _clientActivityState = Map(_clientModule.ObservableClientModuleState, ToClientActivityState);
            // Emulator activity needs emulator, Android user and instance state together, because
            // the booted flag joins the foreground instance to its Android user.
            _emulatorActivityState = Combine(emulatorModule.ObservableEmulatorState, androidUsersModule.ObservableAndroidUsersState, instancesModule.ObservableState, ToEmulatorActivityState);
            _appLibraryActivityState = Map(appLibraryModule.ObservableAppLibraryModuleState, ToAppLibraryActivityState);
            _appSessionActivityState = Map(appSessionModule.ObservableAppSessionModuleState, ToAppSessionActivityState);
            _miscModuleActivityState = Combine(trayIconModule.ObservableTrayIconModuleState, toastActivationModule.ObservableToastActivationModuleState, ToMiscModuleActivityState);
            // Seeds the service activity. StartedAfterFailedQuietUpdate is true only for a quiet
            // auto-update restart whose ApplyNewVersionResult is positive; the same restart with a
            // result of 0 yields false. The disk-space flag is read from the current level so it
            // holds before any change event arrives.
            _serviceActivityState = new MutableProtoObservable<ServiceActivityState>(new ServiceActivityState
            {
                StartedTimestampMs = bssStartTime.StartTime.ToUnixTimeMilliseconds(),
                StartedAfterFailedQuietUpdate = launchArgs.IsQuiet && launchArgs.IsAutoUpdateRestart && launchArgs.ApplyNewVersionResult > 0,
                HostFreeSpaceLevelCritical = _availableDiskSpaceMonitor.CurrentAvailableDiskSpaceLevel.IsCritical(),
            });
            // Any change in one of the six sources produces a new RuntimeActivityState that holds
            // the latest value of each source.
            _runtimeActivityState = Combine(_clientActivityState, _emulatorActivityState, _serviceActivityState, _appLibraryActivityState, _appSessionActivityState, _miscModuleActivityState,
                (s1, s2, s3, s4, s5, s6) => new RuntimeActivityState
                {
                    ClientActivity = s1,
                    EmulatorActivity = s2,
                    ServiceActivity = s3,
                    AppLibraryActivity = s4,
                    AppSessionActivity = s5,
                    MiscModuleActivity = s6
                },
                true);

            // A launch that is neither background nor quiet counts as user-requested and starts
            // with the active evaluator. Any background or quiet launch starts with the inactive
            // evaluator.
            if (!launchArgs.IsBackground && !launchArgs.IsQuiet)
            {
                _log.Info($"Will start monitoring with active evaluator due to user-requested start.");
                _evaluator = EvaluateWithUserActive;
            }
            else
            {
                _log.Info($"Will start monitoring with inactive evaluator due to non-user-requested start.");
                _evaluator = EvaluateWithUserInactive;
            }

            // Having the module ask its children to control behavior is highly unusual...
            // Pardon the dust while we hammer this out
            _controllerScope = WhenActive(phenotypeModule.FlagsController)
                .After(InitializeModuleAsync)
                .JustProvide(this as IRuntimeModuleController)
                .DisposeOnInvalidated();
            // Runs OperateModuleAsync for as long as the controller scope is active; the scope's
            // cancellation ends it.
            WhenActive(_controllerScope)
                .AsyncCall(OperateModuleAsync);
        }

        /// <summary>
        /// Stores the flags controller and the recorder logger, and builds the policy that
        /// evaluation needs; it does all of this synchronously and returns a completed task.
        /// </summary>
        private Task InitializeModuleAsync(
            IPhenotypeFlagsController phenotypeFlagsController,
            CancellationToken ct)
        {
            _phenotypeFlagsController = phenotypeFlagsController;
            _recorderLogger = _recorderModule.GlobalRecorderLogger;
            // The policy gets a delegate rather than a value, so it reads the emulator's
            // DynamicMemoryManagementEnabled each time it needs it.
            _policy = new LifecyclePolicy(
                _clock,
                _delaysFactory,
                phenotypeFlagsController,
                () => _emulatorModule.DynamicMemoryManagementEnabled);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Hooks the suspend/resume, disk-space and self-update events, starts the monitors, then
        /// waits until ct is cancelled. The finally block removes the same three handlers, records
        /// the duration of the final stage, and cancels pending reevaluation.
        /// </summary>
        private async Task OperateModuleAsync(
            CancellationToken ct)
        {
            // Subscribe to the system events for suspend/resume detection
            _systemEventsListener.SuspendResumeObserved += OnSuspendResumeObserved;
            _availableDiskSpaceMonitor.DiskSpaceLevelChanged += OnDiskSpaceLevelChanged;
            _selfUpdateModule.SelfUpdateController.UpdateAvailable += OnSelfUpdateAvailable;
            try
            {
                // Failures while creating a monitor are caught and logged inside each helper, so
                // they do not end this method before the wait below.
                await TryStartLogsDiskUsageMonitorAsync();
                await StartKiwiProcessUsageMonitoringAsync();

                // Wait for cancellation.
                await Task.Delay(Timeout.InfiniteTimeSpan, ct);
            }
            finally
            {
                _systemEventsListener.SuspendResumeObserved -= OnSuspendResumeObserved;
                _availableDiskSpaceMonitor.DiskSpaceLevelChanged -= OnDiskSpaceLevelChanged;
                _selfUpdateModule.SelfUpdateController.UpdateAvailable -= OnSelfUpdateAvailable;
                // Records how long the last stage lasted when the module stops operating.
                LogFinalLifecycleStage();
                if (_started)
                {
                    // The scheduler exists only if the observation loop has already seen a change,
                    // hence the null-conditional call.
                    _reevaluateActivityScheduler?.Unschedule();
                }
            }
        }

        /// <summary>
        /// Unknown events are ignored. Suspend sets Suspended and clears ResumedTimestampMs to 0,
        /// while resume stores the current time; the mutation is committed when mutationObject is
        /// disposed.
        /// </summary>
        private void OnSuspendResumeObserved(SuspendResumeEvent e)
        {
            if (e == SuspendResumeEvent.Unknown) return;

            using var mutationObject = _serviceActivityState.Mutate(out var serviceActivityState);

            var suspended = e == SuspendResumeEvent.Suspend;
            serviceActivityState.Suspended = suspended;
            serviceActivityState.ResumedTimestampMs = suspended ? 0 : _clock.UtcNow.ToUnixTimeMilliseconds();
        }

        private void OnDiskSpaceLevelChanged(object sender, DiskSpaceLevelChangedEventArgs e)
        {
            // Commits only when the critical flag actually flips. A move between two non-critical
            // levels reaches SetShouldCommit(false), so no new service state is published and no
            // reevaluation is triggered.
            var critical = e.Level.IsCritical();
            using var mutationObject = _serviceActivityState.Mutate(out var serviceActivityState);
            if (serviceActivityState.HostFreeSpaceLevelCritical != critical)
            {
                serviceActivityState.HostFreeSpaceLevelCritical = critical;
                return;
            }

            mutationObject.SetShouldCommit(false);
        }

        /// <summary>
        /// Does nothing unless the logs-size monitor flag is on. It waits for the system
        /// utilization controller, creates a disk monitor for the default log directory, and starts
        /// it.
        /// </summary>
        private async Task TryStartLogsDiskUsageMonitorAsync()
        {
            if (!_phenotypeFlagsController.Flags.SystemUtilizationMonitorFeature.EnableLogsSizeMonitor)
            {
                return;
            }

            try
            {
                _logsDiskUsageMonitor = await WhenActive(_systemUtilizationModule.Controller)
                    .BlockingReturn(controller => controller.CreateDiskMonitor(DiskArtifactType.Logs, _battlestarEnvironment.DefaultLogDir));

                // Start reports success as a bool. On false only a warning is logged, and the
                // monitor stays assigned without running.
                if (_logsDiskUsageMonitor.Start())
                {
                    _log.Info($"logs monitoring started successfully");
                    return;
                }

                _log.Warn($"Failed to start logs monitoring.");
            }
            catch (Exception e)
            {
                _log.Warn($"Error creating disk usage monitor: {e.Message}");
            }
        }

        /// <summary>
        /// Gated by the process-monitor flag. The interval comes from
        /// ProcessMonitorIntervalSeconds, so a value of 30 gives a 30 s delay.
        /// </summary>
        private async Task StartKiwiProcessUsageMonitoringAsync()
        {
            try
            {
                if (!_phenotypeFlagsController.Flags.SystemUtilizationMonitorFeature.EnableProcessUtilizationMonitor)
                {
                    return;
                }

                var delay = TimeSpan.FromSeconds(_phenotypeFlagsController.Flags.SystemUtilizationMonitorFeature.ProcessMonitorIntervalSeconds);

                // An existing monitor is restarted with the current interval instead of being
                // created again.
                if (_processUsageMonitor is not null)
                {
                    _processUsageMonitor.Start(delay);
                    return;
                }

                _processUsageMonitor = await WhenActive(_systemUtilizationModule.Controller)
                    .BlockingReturn(controller => controller.CreateProcessMonitor());
                _processUsageMonitor.Start(delay);
                _log.Info($"KiwiVM process usage monitor started.");
            }
            catch (Exception e)
            {
                _log.Warn($"Error creating process usage monitor: {e.Message}");
                // Besides the warning, the exception is sent to the crash reporter as a simulated
                // crash.
                _crashReporter.RecordSimulatedCrash("exception thrown while starting process monitor", e);
            }
        }

        /// <summary>
        /// Eager-service hook for the Visible stage; it only calls StartMonitoring.
        /// </summary>
        void IEagerService<Visible>.Start()
        {
            StartMonitoring();
        }

        /// <summary>
        /// Begins asynchronous monitoring and lifecycle management.
        /// </summary>
        public void StartMonitoring()
        {
            // GetAndSet runs first, so a call made after exit was requested still marks the module
            // started, and every later call also returns here.
            if (_started.GetAndSet(true) || _exitService.ExitAppCalled) return;

            // We do not wait for invalidation at any point in the BSS lifecycle because
            // this observation should cease when the process terminates, when the controller
            // scope is invalidated (BSS has terminated), or when the app is being exited.
            var runtimeActivityStateObservationScope = WhenActive()
                .AsyncCall(ObserveRuntimeActivityAsync);

            // Since exit tasks are processed in reverse order this should unsubscribe
            // to stop all subsequent updates before tearing down the controller scope.
            _exitService.AddExitTask(() =>
            {
                // Runs as an exit task: it invalidates the observation scope with the app-shutdown
                // reason and finishes once the scope has finished invalidating.
                runtimeActivityStateObservationScope.Invalidate(SingletonReason<AppShutdownReason>.Instance);
                return runtimeActivityStateObservationScope.WaitForInvalidationAsync();
            });
        }

        /// <inheritdoc />
        public IStateObservable<RuntimeModuleState> ObservableRuntimeModuleState =>
            _runtimeModuleState.AsStateObservable;

        /// <inheritdoc />
        public Scoped<IRuntimeModuleController> GetController()
        {
            // Every caller gets the same scope instance, created in the constructor.
            return _controllerScope;
        }

        /// <inheritdoc />
        IMutableProtoObservableTestInterface<ServiceActivityState> IRuntimeModuleTestInterface.ServiceActivityState =>
            _serviceActivityState.ForTests;

        /// <inheritdoc />
        RuntimeActivityState IRuntimeModuleTestInterface.GetCurrentRuntimeActivityState()
        {
            // Fails the check if the combined stream has no current value yet.
            Check.True(_runtimeActivityState.TryGetCurrentState(out var currentRuntimeActivityState));
            return currentRuntimeActivityState;
        }

        /// <inheritdoc />
        Task IRuntimeModuleTestInterface.SetEmulatorLifecycleStageTask => _setEmulatorLifecycleStageTask;

        /// <inheritdoc />
        Task IRuntimeModuleTestInterface.TryForcePhenotypeRefreshTask => _tryForcePhenotypeRefreshTask;

        /// <inheritdoc />
        async Task<bool> IRuntimeModuleTestInterface.ProcessAllStateChangesAsync()
        {
            // Drains the source streams first, then the service stream, the combined stream and
            // finally the published state, so each later stream sees its inputs settled. The await
            // is placed before || stateChanged so that every wait runs even after a change has
            // already been found.
            var stateChanged = await _clientActivityState.ForTests.WaitUntilIdleAsync();
            stateChanged = await _emulatorActivityState.ForTests.WaitUntilIdleAsync() || stateChanged;
            stateChanged = await _appLibraryActivityState.ForTests.WaitUntilIdleAsync() || stateChanged;
            stateChanged = await _appSessionActivityState.ForTests.WaitUntilIdleAsync() || stateChanged;
            stateChanged = await _miscModuleActivityState.ForTests.WaitUntilIdleAsync() || stateChanged;
            stateChanged = await _serviceActivityState.ForTests.WaitUntilIdleAsync() || stateChanged;
            stateChanged = await _runtimeActivityState.ForTests.WaitUntilIdleAsync() || stateChanged;
            stateChanged = await _runtimeModuleState.ForTests.WaitUntilIdleAsync() || stateChanged;
            return stateChanged;
        }

        private async Task ObserveRuntimeActivityAsync(CancellationToken ct)
        {
            // Each combined change is evaluated at once. The scheduler is created on the first
            // change and calls back into the overload with no parameters, which rereads the latest
            // combined state.
            await foreach (var runtimeActivityState in AllChangesAsync(_runtimeActivityState, ct))
            {
                _reevaluateActivityScheduler ??= _eventSchedulerFactory.Create(EvaluateRuntimeActivity);
                EvaluateRuntimeActivity(runtimeActivityState);
            }
        }

        /// <summary>
        /// Timer path: it evaluates the latest combined state and does nothing if there is none.
        /// </summary>
        private void EvaluateRuntimeActivity()
        {
            if (_runtimeActivityState.TryGetCurrentState(out var runtimeActivityState))
            {
                EvaluateRuntimeActivity(runtimeActivityState);
            }
        }

        /// <summary>
        /// Runs inside a mutation of the published state. The lambda returns false when the
        /// controller scope is invalidated or evaluation does not settle, and otherwise returns
        /// whether ProcessEvaluation changed the stage.
        /// </summary>
        private void EvaluateRuntimeActivity(RuntimeActivityState runtimeActivityState)
        {
            _runtimeModuleState.Mutate(state =>
            {
                if (_controllerScope.IsInvalidated) return false;

                // The inactivity span is read once, but the last-activity time is computed from
                // the clock on each attempt. A 10-minute span at 12:00 passes 11:50 to the
                // evaluator.
                var userInactiveTimeSpan = _userActivityDetector.GetTimeSpanSinceLastUserActivity();
                // An evaluation is accepted when it names no next evaluator or names the current
                // one. Otherwise the named evaluator becomes current and runs again on the same
                // inputs. For example, if the active evaluator hands off to the inactive one and
                // that one returns no next evaluator, the second attempt is processed. Three
                // hand-offs without settling log the error below, and _evaluator keeps the last
                // evaluator assigned.
                for (var attempt = 0; attempt < MaxEvaluationAttempts; attempt++)
                {
                    _log.Debug($"evaluation state: {runtimeActivityState}, stage state: {state}");
                    var evaluation =
                        _evaluator(runtimeActivityState, state.Stage, _clock.UtcNow - userInactiveTimeSpan, _policy);
                    // Event codes are recorded for every attempt, including attempts later
                    // superseded by a hand-off.
                    foreach (var (code, value) in evaluation.EventCodes)
                    {
                        _recorderLogger.LogInstantEventWithDescriptor(code, value);
                    }

                    if (evaluation.NextEvaluator == null || evaluation.NextEvaluator == _evaluator)
                    {
                        return ProcessEvaluation(evaluation, state);
                    }

                    _evaluator = evaluation.NextEvaluator;
                }

                // This is an unexpected state where the lifecycle state machine is not terminating.
                // Do not throw as service should not crash but return from this method.
                _log.Error(
                    $"lifecycle management unable to finalize state evaluation after the maximum",
                    $"number of attempts! This error should never occur and indicates a problem with",
                    $"the lifecycle management state machine!");
                return false;
            });
        }

        /// <summary>
        /// Applies one settled evaluation and returns whether the stage changed; the caller uses
        /// this as the mutation's result.
        /// </summary>
        private bool ProcessEvaluation(LifecycleEvaluation evaluation, RuntimeModuleState state)
        {
            var stateChanged = evaluation.LifecycleStage != state.Stage;
            if (stateChanged)
            {
                // Logs how long the outgoing stage lasted before the new stage is stored.
                TryLogLifecycleStage(state.Stage, evaluation.LifecycleStage);
                _log.Info($"updating current lifecycle stage to {evaluation.LifecycleStage}.");
                state.Stage = evaluation.LifecycleStage;
            }

            // An exit for a staged update is checked before an exit for startup-path flags. Both
            // return early, so no notifications, emulator start, refresh or reevaluation are
            // scheduled, although the new stage is already in state.
            if (CanExitIfUpdateAvailable(evaluation))
            {
                _log.Info($"service exiting and applying sxsu update");
                _exitService.ExitApp(IExitService.ExitType.Forced, ServiceExitReason.AppUpdateSxsu);
                return stateChanged;
            }

            if (CanExitIfStartupPathFlagsAvailable(evaluation))
            {
                _log.Info($"service exiting to apply StartupPath flags.");
                _exitService.ExitApp(IExitService.ExitType.Forced, ServiceExitReason.AppUpdateFlag);
                return stateChanged;
            }

            // Whether the refresh was allowed is recorded on every evaluation. A refresh is
            // actually forced only when it is allowed and a new snapshot with differences is
            // available.
            var flagsCheckoutDetails = _phenotypeFlagsController.GetFlagsCheckoutDetails();
            LogPhenotypeRefreshEvaluation(evaluation.ForcePhenotypeRefreshIfAvailable, flagsCheckoutDetails);
            var forcePhenotypeRefreshTask = evaluation.ForcePhenotypeRefreshIfAvailable
                && flagsCheckoutDetails.IsNewSnapshotWithDifferencesAvailable();
            // Stage notifications are queued only on a stage change that does not also force a
            // refresh. ContinueWith with an async body plus Unwrap makes the chain wait for the
            // whole body, and the continuation runs whatever the outcome of the previous task.
            if (stateChanged && !forcePhenotypeRefreshTask)
            {
                _setEmulatorLifecycleStageTask = _setEmulatorLifecycleStageTask.ContinueWith(async _ =>
                {
                    try
                    {
                        // A ScopeInvalidatedException here is logged and swallowed, so the
                        // background trace module is still told about the stage.
                        await WhenActive(_emulatorModule.Controller)
                            .AsyncCall(async (c, _) => await c.SetLifecycleStageAsync(evaluation.LifecycleStage));
                    }
                    catch (ScopeInvalidatedException e)
                    {
                        _log.Info(
                            $"emulator module disposed so unable to set lifecycle stage to",
                            $"{evaluation.LifecycleStage}");
                    }

                    try
                    {
                        await WhenActive(_backgroundTraceUploadModule.Controller)
                            .AsyncCall(async (c, _) => await c.HandleLifecycleStageAsync(evaluation.LifecycleStage));
                    }
                    catch (ScopeInvalidatedException)
                    {
                        _log.Info(
                            $"Background Trace module disposed so unable to set lifecycle stage to",
                            $"{evaluation.LifecycleStage}");
                    }

                    await WhenActive(_networkHealthcheckModule.Controller)
                        .BlockingCall(c => c.HandleLifecycleStage(evaluation.LifecycleStage));
                    // These three modules are called directly, with the stage, rather than through
                    // a controller scope.
                    _securityScanModule.HandleLifecycleStage(evaluation.LifecycleStage);
                    _systemUtilizationMonitor.HandleLifecycleStage(evaluation.LifecycleStage);
                    _systemUtilizationModule.HandleLifecycleStage(evaluation.LifecycleStage);
                }).Unwrap();
            }

            // The emulator is started hidden. AsyncCall is not awaited here, and the catch logs
            // only when the scope was never active.
            if (evaluation.StartEmulator)
            {
                try
                {
                    WhenActive(_emulatorModule.Controller)
                        .AsyncCall(async (ctrl, _) =>
                        {
                            await ctrl.StartEmulatorAsync(show: false);
                        });
                }
                catch (ScopeInvalidatedException e)
                {
                    if (!e.WasActive)
                    {
                        _log.Warn($"unable to start emulator as it is not runnable.");
                    }
                }
            }

            // With no refresh wanted, any refresh in flight is cancelled. With a refresh wanted
            // and the previous one finished, the old source is cancelled and a new refresh starts.
            // With a refresh wanted while one is still running, that one is left alone.
            if (!forcePhenotypeRefreshTask)
            {
                _phenotypeRefreshCancellationTokenSource?.Cancel();
            }
            else if (_tryForcePhenotypeRefreshTask.IsCompleted)
            {
                _phenotypeRefreshCancellationTokenSource?.Cancel();
                _phenotypeRefreshCancellationTokenSource = CancellationTokenSource
                    .CreateLinkedTokenSource(_controllerScope.InvalidationToken);
                _tryForcePhenotypeRefreshTask = TryForcePhenotypeRefreshAsync(_phenotypeRefreshCancellationTokenSource.Token);
            }

            var reevaluationTime = evaluation.ReevaluationTime;
            // MaxValue means the evaluation named no time, so the policy's default delay from now
            // is used.
            if (reevaluationTime == DateTimeOffset.MaxValue)
            {
                reevaluationTime = _clock.UtcNow + _policy.Timings.DefaultRevaluationDelay;
            }

            _log.Info($"lifecycle will be reevaluated on the next state update or at", $"{FormatDateTimeOffset(reevaluationTime)}.");
            // Evaluation also reruns on the next combined state change, independent of this timer.
            ReevaluateStateAt(reevaluationTime);
            return stateChanged;
        }

        private bool CanExitIfUpdateAvailable(LifecycleEvaluation evaluation)
        {
            // Exiting for an update needs both the evaluation's permission and a staged
            // self-update.
            return evaluation.AllowServiceRestartForUpdate
                && IsUpdateAvailable();
        }

        private bool CanExitIfStartupPathFlagsAvailable(LifecycleEvaluation evaluation)
        {
            // Exiting for startup-path flags needs the same permission plus tentative flags
            // waiting to be applied.
            return evaluation.AllowServiceRestartForUpdate && _startupPathFlagsModule.HasTentativeFlags;
        }

        /// <summary>
        /// Reschedules evaluation 1 ms from now instead of evaluating inside the event handler.
        /// </summary>
        private void OnSelfUpdateAvailable(object sender, SelfUpdateState e)
        {
            _log.Info($"new sxsu update available, evaluate lifecycle stages");
            ReevaluateStateAt(_clock.UtcNow + TimeSpan.FromMilliseconds(1));
        }

        private bool IsUpdateAvailable()
        {
            // A staged update is taken to exist when StagedVersion is non-empty.
            var selfUpdateState = _selfUpdateModule.ObservableSelfUpdateState.GetCurrentState();

            return !string.IsNullOrEmpty(selfUpdateState.StagedVersion);
        }

        /// <summary>
        /// Local time with millisecond precision and invariant culture, used only in the log line.
        /// </summary>
        private static string FormatDateTimeOffset(DateTimeOffset dateTimeOffset)
        {
            return dateTimeOffset.LocalDateTime.ToString(@"yyyy-MM-dd HH\:mm\:ss.fff", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Converts the absolute time to a delay from now, so a target 5 minutes ahead gives a
        /// 5-minute delay.
        /// </summary>
        private void ReevaluateStateAt(DateTimeOffset dateTimeOffset)
        {
            _reevaluateActivityScheduler?.RescheduleEvent(dateTimeOffset - _clock.UtcNow, false);
        }

        /// <summary>
        /// Records whether this evaluation allowed a refresh, together with the current checkout
        /// details.
        /// </summary>
        private void LogPhenotypeRefreshEvaluation(
            bool phenotypeRefreshAllowed, Google.Play.Games.Metrics.PhenotypeDetails.Types.FlagsCheckoutDetails flagsCheckoutDetails)
        {
            var phenotypeRefreshStatusEvent = phenotypeRefreshAllowed
                ? BattlestarEventCode.PhenotypeRefreshAllowed
                : BattlestarEventCode.PhenotypeRefreshDenied;
            _recorderLogger.LogInstantEvent(
                phenotypeRefreshStatusEvent,
                new RecordDetails
                {
                    PhenotypeDetails = new PhenotypeDetails { FlagsCheckoutDetails = flagsCheckoutDetails }
                });
        }

        private void LogPhenotypeRefreshAttemptStarted()
        {
            _recorderLogger.LogInstantEvent(
                BattlestarEventCode.PhenotypeRefreshAttemptStarted,
                new RecordDetails
                {
                    PhenotypeDetails = new PhenotypeDetails
                    {
                        FlagsCheckoutDetails = _phenotypeFlagsController.GetFlagsCheckoutDetails()
                    }
                });
        }

        /// <summary>
        /// The ended event records fresh checkout details, so a finished refresh logs the flags
        /// after Refresh.
        /// </summary>
        private void LogPhenotypeRefreshAttemptEnded(bool aborted)
        {
            var phenotypeRefreshStatusEvent = aborted
                ? BattlestarEventCode.PhenotypeRefreshEndedAborted
                : BattlestarEventCode.PhenotypeRefreshEndedFinished;
            _recorderLogger.LogInstantEvent(
                phenotypeRefreshStatusEvent,
                new RecordDetails
                {
                    PhenotypeDetails = new PhenotypeDetails { FlagsCheckoutDetails = _phenotypeFlagsController.GetFlagsCheckoutDetails() }
                });
        }

        /// <summary>
        /// Counts any game in any library that is not installed as an active user-initiated
        /// modification. One library of three games with one still installing gives true.
        /// </summary>
        private static AppLibraryActivityState ToAppLibraryActivityState(AppLibraryModuleState appLibraryModuleState)
        {
            return new AppLibraryActivityState
            {
                ActiveUserInitiatedAppModifications = appLibraryModuleState.AndroidGameLibraries.Values
                    .SelectMany(s => s.AndroidGames.Values)
                    .Any(app => !app.IsInstalled()),
                LastAppModificationTimestampMs = appLibraryModuleState.GlobalLastModificationTimestampMs()
            };
        }

        /// <summary>
        /// The timestamp changes only when the active-session flag flips. Start or end stores the
        /// current time, and no change keeps the previous timestamp. With no previous state the
        /// flag is treated as false, so an initial inactive value gives 0.
        /// </summary>
        private AppSessionActivityState ToAppSessionActivityState(AppSessionModuleState appSessionModuleState)
        {
            AppSessionActivityState previousState = null;
            _appSessionActivityState?.TryGetCurrentState(out previousState);

            var activeAppSession = appSessionModuleState.HasActiveSession();
            var lastAppSessionTimestampMs = activeAppSession != (previousState?.ActiveAppSession ?? false)
                ? _clock.UtcNow.ToUnixTimeMilliseconds()
                : previousState?.LastAppSessionTimestampMs ?? 0;

            return new AppSessionActivityState
            {
                ActiveAppSession = activeAppSession,
                LastAppSessionTimestampMs = lastAppSessionTimestampMs
            };
        }

        private EmulatorActivityState ToEmulatorActivityState(
            Emulator.EmulatorState emulatorState,
            AndroidUsersState androidUsersState,
            InstancesModuleState instancesModuleState)
        {
            EmulatorActivityState previousState = null;
            _emulatorActivityState?.TryGetCurrentState(out previousState);

            // A starting emulator counts as running healthy, as does a healthy running one.
            var runningHealthy = emulatorState.IsStarting() || emulatorState.IsRunningHealthy();
            // True when any Android user with known PCS state has an unfinished install session or
            // an uninstall still in progress.
            var activeAppModifications = androidUsersState
                // joining android user state with android user for each android user state visible on emulator.
                .AndroidUsers.Values.Select(s => s.PcsAndroidUserState)
                // filtering out states where there is no awareness of joining an instance. Right after emulator module
                // starts the instances module does not yet have received any android user state. In that case the PCS
                // doesn't respond with anything. We need to ignore those PCS states and not mirror android user states
                // for them.
                .Where(pcsState => pcsState is not null)
                .Any(pcsState => pcsState.AndroidInstallSessions is { } installSessions &&
                                 installSessions.InstallSessions.Any(s => !s.IsFinished()) ||
                                 pcsState.AndroidUninstallSessions is { } uninstallSessions &&
                                 uninstallSessions.UninstallSessions.Any(s => s.IsUninstalling()));

            // Booted requires the foreground instance to exist, to be associated with an Android
            // user token, for that user to be known, and for IsEmulatorBooted to hold for it; any
            // missing link gives false.
            var foregroundInstanceId = instancesModuleState.ForegroundInstanceId;
            var foregroundUserBooted =
                foregroundInstanceId is not null &&
                instancesModuleState.Instances.TryGetValue(foregroundInstanceId, out var foregroundInstanceState) &&
                foregroundInstanceState is not null &&
                foregroundInstanceState.Associations is
                {
                    AndroidUserToken: { } foregroundInstanceAssociatedAndroidUserToken
                } && androidUsersState.AndroidUsers.TryGetValue(foregroundInstanceAssociatedAndroidUserToken,
                    out var associatedAndroidUserState) &&
                IsEmulatorBooted(emulatorState, associatedAndroidUserState);

            // 0 while not booted. It keeps the earlier time if the previous state was already
            // booted, and otherwise it is now. A boot followed by more updates keeps the first
            // boot time.
            var bootedTimestampMs = !foregroundUserBooted ? 0 :
                previousState?.Booted == true ? previousState.BootedTimestampMs :
                _clock.UtcNow.ToUnixTimeMilliseconds();

            return new EmulatorActivityState
            {
                RunningHealthy = runningHealthy,
                ActiveAppModifications = activeAppModifications,
                Booted = foregroundUserBooted,
                BootedTimestampMs = bootedTimestampMs
            };
        }

        /// <summary>
        /// Booted means running, a launch result of Success in the session info, and a foreground
        /// user that is both running and signed in.
        /// </summary>
        private static bool IsEmulatorBooted(
            Emulator.EmulatorState emulatorState,
            AndroidUsersState.Types.AndroidUser foregroundAndroidUserState)
        {
            if (!emulatorState.IsRunning()) return false;
            var launchSucceeded = emulatorState.Running.SessionInfo?.Result is EmulatorSessionInfo.Types.EmulatorLaunchResult.Success;
            return launchSucceeded &&
                   foregroundAndroidUserState is
                   {
                       RunningState: AndroidUsersState.Types.AndroidUserRunningState.Running, IsSignedIn: true
                   };
        }

        /// <summary>
        /// StoppedTimestampMs is 0 while running and is set to now on a running-to-stopped
        /// transition. Otherwise it carries the previous value, so a client first seen stopped
        /// gives 0.
        /// </summary>
        private ClientActivityState ToClientActivityState(ClientModuleState clientModuleState)
        {
            ClientActivityState localClientActivityState = null;
            _clientActivityState?.TryGetCurrentState(out localClientActivityState);
            var running = clientModuleState.IsRunning();

            var stoppedTimestampMs = running
                ? 0
                : localClientActivityState?.Running == true
                    ? _clock.UtcNow.ToUnixTimeMilliseconds()
                    : localClientActivityState?.StoppedTimestampMs ?? 0;

            return new ClientActivityState
            {
                Running = running,
                Visibility = clientModuleState.ClientState?.Window?.Visibility ??
                             WindowState.Types.Visibility.Unknown,
                LastUserLaunchTimestampMs = clientModuleState.LastClientLaunchTimestampMs,
                LastUserActivityTimestampMs = clientModuleState.ClientState?.LastUserActivityTimestampMs ?? 0,
                StoppedTimestampMs = stoppedTimestampMs,
            };
        }

        /// <summary>
        /// Takes the later of the tray-icon activity time and the toast activation time.
        /// </summary>
        private static MiscModuleActivityState ToMiscModuleActivityState(TrayIconModuleState trayIconModuleState,
            ToastActivationModuleState toastActivationModuleState)
        {
            return new MiscModuleActivityState
            {
                LastUserActivityTimestampMs = Math.Max(trayIconModuleState.LastUserActivityTimestampMs,
                    toastActivationModuleState.LastToastActivationTimestampMs),
            };
        }

        /// <summary>
        /// Maps the outgoing stage to its duration code; None maps to the Exiting code. Any other
        /// stage gives Unspecified and logs no duration, yet the stopwatch is still restarted.
        /// </summary>
        private void TryLogLifecycleStage(RuntimeModuleState.Types.LifecycleStage stage,
            RuntimeModuleState.Types.LifecycleStage newStage = RuntimeModuleState.Types.LifecycleStage.Unspecified)
        {
            var event_code = stage switch
            {
                RuntimeModuleState.Types.LifecycleStage.Unspecified => BattlestarEventCode.LifecycleStageDurationUnspecified,
                RuntimeModuleState.Types.LifecycleStage.CensoredUndefined => BattlestarEventCode.LifecycleStageDurationUndefined,
                RuntimeModuleState.Types.LifecycleStage.Activated => BattlestarEventCode.LifecycleStageDurationActivated,
                RuntimeModuleState.Types.LifecycleStage.Preloaded => BattlestarEventCode.LifecycleStageDurationPreloaded,
                RuntimeModuleState.Types.LifecycleStage.Running => BattlestarEventCode.LifecycleStageDurationRunning,
                RuntimeModuleState.Types.LifecycleStage.None => BattlestarEventCode.LifecycleStageDurationExiting,
                RuntimeModuleState.Types.LifecycleStage.Limited => BattlestarEventCode.LifecycleStageDurationLimited,
                _ => BattlestarEventCode.Unspecified,
            };

            var duration = _stopwatch.ElapsedMilliseconds;
            _stopwatch.Restart();

            if (event_code != BattlestarEventCode.Unspecified)
            {
                _recorderLogger.LogInstantEventWithDescriptor(BattlestarEventCode.LifecycleStageDuration, (int) stage);
                _recorderLogger.LogDurationEvent(event_code, duration);
            }

            // The default Unspecified newStage, as passed by LogFinalLifecycleStage, skips the
            // stage-changed event.
            if (newStage != RuntimeModuleState.Types.LifecycleStage.Unspecified)
            {
                _recorderLogger.LogInstantEventWithDescriptor(BattlestarEventCode.LifecycleStageChanged, (int) newStage);
            }
        }

        /// <inheritdoc />
        Task IRuntimeModuleController.ForcePhenotypeRefreshAsync()
        {
            // External callers get an uncancellable refresh that is not tracked in
            // _tryForcePhenotypeRefreshTask.
            return TryForcePhenotypeRefreshAsync(CancellationToken.None);
        }

        /// <summary>
        /// Stops the client, then the emulator, refreshes the flags, and relaunches the client if
        /// it had been running. Cancellation is checked only between these steps. An exception is
        /// logged without recording an ended event.
        /// </summary>
        private async Task TryForcePhenotypeRefreshAsync(CancellationToken cancellationToken)
        {
            LogPhenotypeRefreshAttemptStarted();

            try
            {
                _log.Info($"attempting to force Phenotype flag refresh.");

                if (cancellationToken.IsCancellationRequested)
                {
                    _log.Info($"Phenotype refresh canceled so aborting.");
                    LogPhenotypeRefreshAttemptEnded(/*aborted=*/true);
                    return;
                }

                // Read before stopping the client so that only a client that was open is launched
                // again.
                var clientRunning = _clientModule.ObservableClientModuleState.GetCurrentState().IsRunning();
                await _clientModule.StopClientAsync();

                if (cancellationToken.IsCancellationRequested)
                {
                    _log.Info($"Phenotype refresh canceled so aborting.");
                    LogPhenotypeRefreshAttemptEnded(/*aborted=*/true);
                    return;
                }

                try
                {
                    // If the emulator module has been disposed, the attempt ends as aborted before
                    // any flags are refreshed.
                    await WhenActive(_emulatorModule.Controller)
                        .AsyncCall((c, _) => c.StopEmulatorAsync(Stopping.Types.StoppingReason.PhenotypeRefresh));
                }
                catch (ScopeInvalidatedException)
                {
                    _log.Info($"emulator module disposed so aborting.");
                    LogPhenotypeRefreshAttemptEnded(/*aborted=*/true);
                    return;
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    _log.Info($"Phenotype refresh canceled so aborting.");
                    LogPhenotypeRefreshAttemptEnded(/*aborted=*/true);
                    return;
                }

                _phenotypeFlagsController.Refresh();

                if (clientRunning)
                {
                    _clientModule.StartClientAsync(false);
                }

                _log.Info($"attempt to force Phenotype flag refresh completed.");
                LogPhenotypeRefreshAttemptEnded(/*aborted=*/false);
            }
            catch (Exception e)
            {
                _log.Error($"error occurred while trying to force refresh: {e}");
            }
        }

        private void LogFinalLifecycleStage()
        {
            // The observable's SyncRoot lock is held while the current stage is read and the
            // stopwatch is stopped.
            using (Lock.On(_runtimeModuleState.SyncRoot))
            {
                TryLogLifecycleStage(_runtimeModuleState.GetCurrentState().Stage);
                _stopwatch.Stop();
            }
        }

        /// <inheritdoc />
        ValueTask IAsyncDisposable.DisposeAsync()
        {
            // Waits only for a forced refresh still in flight; with none running, the default
            // ValueTask completes at once.
            var task = _tryForcePhenotypeRefreshTask;
            if (task is not null && !task.IsCompleted)
            {
                return new ValueTask(task);
            }

            return default;
        }
    }
}

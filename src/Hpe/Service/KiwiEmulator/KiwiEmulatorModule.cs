/*
 * Runs the host-side module that owns the Kiwi Android emulator. The constructor sets up a
 * creation scope, publishes the emulator as `Controller` while that scope is active, and starts
 * `ManageActiveKiwiEmulatorAsync` once `Controller` is active. `CreateKiwiEmulator` builds the
 * emulator together with two system-health reporters and stores the controllers it was given in
 * fields. Later code reads those fields, so creation has to happen before management starts.
 * Management runs several observers in parallel. They push user settings, developer-mode state,
 * the recorder auth token and the merged global state to the emulator whenever the source or the
 * emulator's connection state changes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Adb;
using Google.Hpe.Service.BlueScreenMonitoring;
using Google.Hpe.Service.BsTrace;
using Google.Hpe.Service.KiwiEmulator.Utils;
using Google.Hpe.Service.NetworkHealthcheck;
using Google.Hpe.Service.RuntimeSettings;
using Google.Hpe.Service.SecureEnv;
using Google.Hpe.Service.SystemCompatibility;
using Google.Hpe.Service.SystemSettings;
using Google.Hpe.Service.SystemUtilization;
using Google.Hpe.Service.UserData;
using Google.Hpe.Service.UserSettings;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.HardwareAssessor;
using Google.Play.Games.Metrics;
using HypervisorType = Google.Play.Games.HardwareAssessor.HypervisorType;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.CrashUploader.Api;
using Google.Play.Games.Service.HardwareInfo.API;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Service.Recorder.API;
using Google.Play.Games.Logging;
using Google.Protobuf;
using Logger = Google.Play.Games.Logging.Logger;
using IProcessUtil = Google.Hpe.Service.Util.IProcessUtil;
using ProcessUtil = Google.Hpe.Service.Util.ProcessUtil;
using System.IO;
using System.Runtime.CompilerServices;

namespace Google.Hpe.Service.KiwiEmulator
{
    public sealed partial class KiwiEmulatorModule : Module<BssStages.EmulatorCompatible>, IKiwiEmulatorModuleTestInterface,
        IKiwiEmulatorModule, IKiwiEmulatorRequestController, IKiwiEmulatorScopedController
    {
        private const string GpuGfxstreamDescAnnotationKey = "gpu_gfxstream_desc";
        public const int DefaultMissingSystemHealthReportLimit = 6;
        /// <summary>
        /// A mutable field rather than a constant, so the boot-monitor flush wait can be changed
        /// per instance.
        /// </summary>
        private TimeSpan _bootMonitorFlushTimeout = TimeSpan.FromMilliseconds(100);
        private const long ExitCodeFailedConfigureVcpu = -524353524L;
        private const string Ext4FileSystemType = "ext4";
        private const string F2FsFileSystemType = "f2fs";
        private SecureEnvCommState _lastSecureEnvCommState;
        private readonly INetworkHealthcheckModule _networkHealthcheckModule;
        private readonly IPhenotypeModule _phenotypeModule;
        private readonly ISystemCompatibilityModule _systemCompatibilityModule;
        private readonly ISystemSettingsModule _systemSettingsModule;
        private readonly IRuntimeSettingsModule _runtimeSettingsModule;
        private readonly IUserSettingsModule _userSettingsModule;
        private readonly IAdbModule _adbModule;
        private readonly IBsTraceModule _bsTraceModule;
        private readonly IHardwareInfoModule _hardwareInfoModule;
        private readonly IRecorderModule _recorderModule;
        private readonly IRecorderLogger _recorderLogger;
        /// <summary>
        /// Computed in CreateKiwiEmulator from the hypervisor type and a phenotype flag, then
        /// passed to the emulator factory.
        /// </summary>
        private bool _dynamicMemoryManagementEnabled;
        private readonly ISystemEventsListener _systemEventsListener;
        private readonly IProcessUtil _processUtil;
        private readonly IBssCrashReporter _crashReporter;
        private readonly IClock _clock;
        private readonly IEventSchedulerFactory _createSystemHealthReportScheduler;
        private readonly IKiwiEmulator.IFactory _kiwiEmulatorFactory;
        private readonly IAndroidBootMonitorFactory _androidBootMonitorFactory;
        private readonly IHypervisorModule _hypervisorModule;
        private readonly IAndroidLogWatcherFactory _androidLogWatcherFactory;
        private readonly IBlueScreenMonitoringModule _blueScreenMonitoringModule;
        private readonly bool _isForceDynamicAndroidDpiEnabled;
        private IKiwiEmulator _kiwiEmulator;
        /// <summary>
        /// Single source of truth for emulator state, seeded from DefaultKiwiEmulatorState(). It is
        /// handed to the emulator factory and combined with other observables, so its changes drive
        /// the developer-mode and auth-token observers.
        /// </summary>
        private readonly MutableProtoObservable<KiwiEmulatorState> _kiwiEmulatorState;
        private SystemHealthReporter _pcsSystemHealthReporter;
        private SystemHealthReporter _kiwiVmSystemHealthReporter;
        private IAndroidBootMonitor _androidBootMonitor;
        private IFileSystemWatcherWrapper _androidLogWatcher;
        private IAsyncObservable<string> _recorderAuthTokenForKiwi;
        /// <summary>
        /// Pairs the runtime developer-mode state with whether the guest is connected. A change to
        /// either one yields a new value for ObserveRuntimeSettingsStatesAsync.
        /// </summary>
        private readonly IAsyncObservable<DeveloperState> _developerModeCombinedObservable;
        private readonly IBssConfigurationProvider _bssConfigurationProvider;
        private readonly IsAppInstalledEvaluator _isAppInstalledEvaluator;
        private readonly ISystemUtilizationModule _systemUtilizationModule;
        private readonly IUserDataModule _userDataModule;
        private readonly IBattlestarEnvironment _battlestarEnvironment;
        /// <summary>
        /// Task fields that start as Task.CompletedTask can be awaited before any work is scheduled
        /// and finish at once. The fields left unset here stay null until they are assigned.
        /// </summary>
        private Task _doIfNoEmulatorExitImminentTask = Task.CompletedTask;
        private Task _deviceIdTimeoutTask;
        private Task _kiwiVmHwndTimeoutForTestingTask;
        /// <summary>
        /// Per-instance copies of the default timeouts, so a single module can use different values
        /// without touching the shared defaults.
        /// </summary>
        private TimeSpan _kiwiVmHwndTimeout = _defaultKiwiVmHwndTimeout;
        private Task _requiredPackagesTimeoutTask;
        private TimeSpan _requiredPackagesTimeout = _defaultRequiredPackagesTimeout;
        private Task _suspendResumeTask = Task.CompletedTask;
        private Task _setKeyboardLayoutTask = Task.CompletedTask;
        private Task _uploadCrashReportAsyncTask = Task.CompletedTask;
        private Task _markEmulatorUnhealthyFromConnectivityMismatchTask = Task.CompletedTask;
        private Task _processGuestNavigateRequestTask;
        private TimeSpan _kiwiVmModuleFailureTimeout = _defaultKiwiVmModuleFailureTimeout;
        private TimeSpan _kiwiVmChangeCursorTimeout = _defaultKiwiVmChangeCursorTimeout;
        private TimeSpan _windowOpenTimeout = _defaultWindowOpenTimeout;
        private TimeSpan _connectivityMismatchCrashReportToUnhealthyDelay = _defaultConnectivityMismatchCrashReportToUnhealthyDelay;
        private DateTimeOffset _suspensionTimeOffset;
        private uint _networkConnectivityMismatchCount;
        private long _lastPcsConnectivityReportTimestamp;
        private IRecorderState _recorderState;
        private IUserSettingsController _userSettingsController;
        private IPhenotypeFlagsController _phenotypeFlagsController;
        private IHypervisorController _hypervisorController;
        private GuestFilesystemType _guestFilesystemTypeEnum;
        /// <summary>
        /// Starts as Scope.Invalidated, meaning no monitoring scope exists until one is built.
        /// </summary>
        private BuiltScope _kiwiEmulatorMonitoringScope = Scope.Invalidated;

        private DateTimeOffset NextAllowedCrashReportTime { get; set; }

        /// <summary>
        /// Read-only view of the emulator state. Callers can observe it but only this module's
        /// mutable observable can change it.
        /// </summary>
        public IStateObservable<KiwiEmulatorState> ObservableKiwiEmulatorState => _kiwiEmulatorState.AsStateObservable;

        /// <summary>
        /// Creates a KiwiEmulatorModule with the default clock and reporting scheduler.
        /// </summary>
        public KiwiEmulatorModule(
            IKiwiEmulator.IFactory kiwiEmulatorFactory,
            IAdbModule adbModule,
            IBssCrashReporter crashReporter,
            IHypervisorModule hypervisorModule,
            INetworkHealthcheckModule networkHealthcheckModule,
            IPhenotypeModule phenotypeModule,
            ISystemCompatibilityModule systemCompatibilityModule,
            ISystemSettingsModule systemSettingsModule,
            IRuntimeSettingsModule runtimeSettingsModule,
            IUserSettingsModule userSettingsModule,
            IEventSchedulerFactory eventSchedulerFactory,
            ISystemEventsListener systemEventsListener,
            IRecorderModule recorderModule,
            IHardwareInfoModule hardwareInfoModule,
            IBssConfigurationProvider bssConfigurationProvider,
            ISystemUtilizationModule systemUtilizationModule,
            IUserDataModule userDataModule,
            IBattlestarEnvironment battlestarEnvironment,
            IBsTraceModule bsTraceModule = null,
            IBlueScreenMonitoringModule blueScreenMonitoringModule = null,
            IsAppInstalledEvaluator isAppInstalledEvaluator = null
            ) :
            this(
                adbModule,
                hypervisorModule,
                networkHealthcheckModule,
                phenotypeModule,
                systemCompatibilityModule,
                systemSettingsModule,
                runtimeSettingsModule,
                userSettingsModule,
                recorderModule,
                hardwareInfoModule,
                Clock.Instance,
                eventSchedulerFactory,
                systemEventsListener,
                bssConfigurationProvider,
                kiwiEmulatorFactory,
                new AndroidBootMonitorFactoryImpl(),
                new AndroidLogWatcherFactoryImpl(),
                bssConfigurationProvider.ForceDynamicAndroidDpiEnabled,
                new ProcessUtil(),
                crashReporter,
                systemUtilizationModule,
                userDataModule,
                battlestarEnvironment,
                bsTraceModule,
                blueScreenMonitoringModule,
                isAppInstalledEvaluator
                )
        {
        }

        /// <summary>
        /// Creates a KiwiEmulatorModule with a custom clock and reporting scheduler.
        /// </summary>
        internal KiwiEmulatorModule(
            IAdbModule adbModule,
            IHypervisorModule hypervisorModule,
            INetworkHealthcheckModule networkHealthcheckModule,
            IPhenotypeModule phenotypeModule,
            ISystemCompatibilityModule systemCompatibilityModule,
            ISystemSettingsModule systemSettingsModule,
            IRuntimeSettingsModule runtimeSettingsModule,
            IUserSettingsModule userSettingsModule,
            IRecorderModule recorderModule,
            IHardwareInfoModule hardwareInfoModule,
            IClock clock,
            IEventSchedulerFactory createSystemHealthReportScheduler,
            ISystemEventsListener systemEventsListener,
            IBssConfigurationProvider bssConfigurationProvider,
            IKiwiEmulator.IFactory kiwiEmulatorFactory,
            IAndroidBootMonitorFactory androidBootMonitorFactory,
            IAndroidLogWatcherFactory androidLogWatcherFactory,
            bool isForceDynamicAndroidDpiEnabled,
            IProcessUtil processUtil,
            IBssCrashReporter crashReporter,
            ISystemUtilizationModule systemUtilizationModule,
            IUserDataModule userDataModule,
            IBattlestarEnvironment battlestarEnvironment,
            IBsTraceModule bsTraceModule = null,
            IBlueScreenMonitoringModule blueScreenMonitoringModule = null,
            IsAppInstalledEvaluator isAppInstalledEvaluator = null
            ) : base(null)
        {
            // Dependencies wrapped in Require.NotNull are mandatory. The bs-trace module,
            // blue-screen module, log-watcher and boot-monitor factories and app-installed
            // evaluator are stored as given and may be null.
            _adbModule = Require.NotNull(adbModule);
            _hypervisorModule = Require.NotNull(hypervisorModule);
            _networkHealthcheckModule = Require.NotNull(networkHealthcheckModule);
            _phenotypeModule = Require.NotNull(phenotypeModule);
            _systemCompatibilityModule = Require.NotNull(systemCompatibilityModule);
            _systemSettingsModule = Require.NotNull(systemSettingsModule);
            _runtimeSettingsModule = Require.NotNull(runtimeSettingsModule);
            _bssConfigurationProvider = Require.NotNull(bssConfigurationProvider);
            _userSettingsModule = Require.NotNull(userSettingsModule);
            _recorderModule = Require.NotNull(recorderModule);
            _clock = Require.NotNull(clock);
            _crashReporter = Require.NotNull(crashReporter);
            _bsTraceModule = bsTraceModule;
            _blueScreenMonitoringModule = blueScreenMonitoringModule;
            _createSystemHealthReportScheduler = Require.NotNull(createSystemHealthReportScheduler);
            _systemEventsListener = Require.NotNull(systemEventsListener);
            _kiwiEmulatorFactory = Require.NotNull(kiwiEmulatorFactory);
            _androidLogWatcherFactory = androidLogWatcherFactory;
            _androidBootMonitorFactory = androidBootMonitorFactory;
            _isForceDynamicAndroidDpiEnabled = isForceDynamicAndroidDpiEnabled;
            _hardwareInfoModule = Require.NotNull(hardwareInfoModule);
            _processUtil = Require.NotNull(processUtil);
            _isAppInstalledEvaluator = isAppInstalledEvaluator;
            // The recorder logger is read from the recorder module once, here, and shared with
            // both health reporters and the emulator factory.
            _recorderLogger = _recorderModule.GlobalRecorderLogger;
            _systemUtilizationModule = Require.NotNull(systemUtilizationModule);
            _userDataModule = Require.NotNull(userDataModule);
            _battlestarEnvironment = Require.NotNull(battlestarEnvironment);

            _kiwiEmulatorState = new MutableProtoObservable<KiwiEmulatorState>(DefaultKiwiEmulatorState());

            // The developer-mode value is a tuple of the runtime setting and `Guest == Connected`,
            // so a guest connect or disconnect alone also produces a change.
            _developerModeCombinedObservable = _runtimeSettingsModule.ObservableRuntimeSettingsModuleState.Combine(
                _kiwiEmulatorState,
                (runtimeState, kiwiState) =>
                    new DeveloperState(runtimeState.DeveloperModeState, kiwiState.Guest == KiwiEmulatorState.Types.ConnectionStatus.Connected)
            );

            // The creation scope is adopted so that its lifetime is bound to this module's own
            // scope.
            var kiwiEmulatorCreationScope = new KiwiEmulatorCreationScope(this);
            Adopt(kiwiEmulatorCreationScope);

            // `Controller` is only provided while the creation scope is active. The lambda reads
            // `_kiwiEmulator` when it runs, so it returns the instance stored by
            // CreateKiwiEmulator rather than a value captured at construction.
            Controller = WhenActive(kiwiEmulatorCreationScope).BlockingProvide(
                new ScopedProvider<IKiwiEmulatorController>(() => _kiwiEmulator));

            // Management is tied to `Controller` being active, so observers only run while an
            // emulator controller is available. They get the cancellation token supplied by that
            // activation.
            WhenActive(Controller).AsyncCall(ManageActiveKiwiEmulatorAsync);
        }

        private IKiwiEmulator CreateKiwiEmulator(
            IRecorderState recorderState,
            IPhenotypeController phenotypeController,
            IPhenotypeFlagsController phenotypeFlagsController,
            IHardwareProvider hardwareProvider,
            IUserSettingsController userSettingsController,
            IHypervisorController hypervisorController)
        {
            // These controllers are kept in fields because the observers and health-report
            // handlers read them later, after creation has returned.
            _recorderState = recorderState;
            _userSettingsController = userSettingsController;
            _phenotypeFlagsController = phenotypeFlagsController;
            _hypervisorController = hypervisorController;

            // Allow the defaults to be overridden when testing
            var missingSystemHealthReportDelay = DefaultSystemHealthReportDelay;
            // A parsable setting replaces the default, for example "00:00:30" gives a 30 s delay.
            // An empty or unparsable value keeps DefaultSystemHealthReportDelay.
            if (TimeSpan.TryParse(Properties.EmulatorSettings.Default.SystemHealthReportDelay, out var parsedDelay))
            {
                missingSystemHealthReportDelay = parsedDelay;
            }
            int missingSystemHealthReportLimit = DefaultMissingSystemHealthReportLimit;
            // Same override pattern as the delay. Any string int.TryParse accepts, for example
            // "3", becomes the limit as-is; anything else keeps the default of 6.
            if (int.TryParse(Properties.EmulatorSettings.Default.MissingSystemHealthReportLimit, out var parsedLimit))
            {
                missingSystemHealthReportLimit = parsedLimit;
            }
            _log.Info($"Querying system health every {missingSystemHealthReportDelay.TotalSeconds}s with a limit of",
                $"{missingSystemHealthReportLimit} missed reports");

            // The PCS reporter sends requests through SendPcsSystemHealthRequestAsync and records
            // result and missed-report events under the PCS-specific Battlestar codes.
            _pcsSystemHealthReporter = new SystemHealthReporter(
                _createSystemHealthReportScheduler,
                SendPcsSystemHealthRequestAsync,
                _recorderLogger,
                BattlestarEventCode.AndroidInstanceSystemHealthRequestReportResult,
                BattlestarEventCode.AndroidInstanceSystemHealthRequestReportMissed)
            {
                SystemHealthReportDelay = missingSystemHealthReportDelay,
                MissingSystemHealthReportLimit = missingSystemHealthReportLimit,
            };
            // Both handlers are attached right after construction, before the reporter is used.
            // Reaching the missed-report limit tries to mark the emulator unhealthy, and send
            // failures get their own handler.
            _pcsSystemHealthReporter.MissingSystemHealthReportLimitReached += TryMarkAsUnhealthyDueToMissingPcsSystemHealthReports;
            _pcsSystemHealthReporter.FailedToSendSystemHealthRequest += HandleFailedToSendPcsSystemHealthRequest;

            // The Kiwi VM reporter mirrors the PCS reporter with its own send method, event codes
            // and handlers. It shares the same delay and limit, so the two channels time out after
            // the same number of missed reports.
            _kiwiVmSystemHealthReporter = new SystemHealthReporter(
                _createSystemHealthReportScheduler,
                SendKiwiVmSystemHealthRequestAsync,
                _recorderLogger,
                BattlestarEventCode.AndroidInstanceKiwiVmSystemHealthRequestReportResult,
                BattlestarEventCode.AndroidInstanceKiwiVmSystemHealthRequestReportMissed)
            {
                SystemHealthReportDelay = missingSystemHealthReportDelay,
                MissingSystemHealthReportLimit = missingSystemHealthReportLimit,
            };
            _kiwiVmSystemHealthReporter.MissingSystemHealthReportLimitReached += TryMarkAsUnhealthyDueToMissingKiwiVmSystemHealthReportLimitReached;
            _kiwiVmSystemHealthReporter.FailedToSendSystemHealthRequest += HandleFailedToSendKiwiVmSystemHealthRequest;

            // Hyper-V always enables dynamic memory. HAXM enables it only when the
            // EnableDynamicVmMemoryHaxm flag is set, and any other hypervisor type leaves it
            // false.
            _dynamicMemoryManagementEnabled =
                _hypervisorController.EnabledHypervisorType == HypervisorType.Hyperv ||
                (_hypervisorController.EnabledHypervisorType == HypervisorType.Haxm &&
                 _phenotypeFlagsController.Flags.KiwiEmulatorFeature.EnableDynamicVmMemoryHaxm);

            // `this` is passed twice, once in each of two argument positions.
            // ExitEmulatorGracefully is passed as a callback the emulator can invoke.
            _kiwiEmulator = _kiwiEmulatorFactory.Create(
                this,
                _kiwiEmulatorState,
                _phenotypeFlagsController,
                phenotypeController,
                hardwareProvider,
                this,
                _hypervisorController,
                _recorderLogger,
                _recorderState,
                ExitEmulatorGracefully,
                _dynamicMemoryManagementEnabled);

            // Lifecycle handlers are attached to the newly created emulator before it is returned,
            // so no start or stop event is raised without a subscriber.
            _kiwiEmulator.EmulatorStarted += OnEmulatorStarted;
            _kiwiEmulator.EmulatorStopping += OnEmulatorStopping;
            _kiwiEmulator.EmulatorStopped += OnEmulatorStopped;
            return _kiwiEmulator;
        }

        /// <summary>
        /// Manages communication with the Kiwi emulator. This function is meant to be called
        /// exactly once in the lifetime of this module.
        /// </summary>
        private async Task ManageActiveKiwiEmulatorAsync(CancellationToken cancellationToken)
        {
            // Subscribes before any observer starts, and the finally block unsubscribes. The
            // resume handler therefore stops firing once management ends, whether it ends
            // normally, by cancellation or by a fault.
            _systemEventsListener.SuspendResumeObserved += EnsureTimeInSyncAfterWindowsSessionResumeEvent;
            try
            {
                // Skipped when no blue-screen monitoring module was supplied.
                _blueScreenMonitoringModule?.StartTrackingEmulator(this);

                // All three observers start immediately and run concurrently, sharing one
                // cancellation token.
                var scopesToManage = new List<Task>()
                        {
                            ObserveUserSettingsStatesAsync(cancellationToken),
                            SynchronizeRecorderAuthTokenToKiwiAsync(cancellationToken),
                            ObserveMergedGlobalStateAsync(cancellationToken),
                        };

                // Developer-mode syncing is added only when the sideloading flag is on. Otherwise
                // runtime-settings changes are never pushed to the emulator from here. This reads
                // `_phenotypeFlagsController`, which CreateKiwiEmulator assigns.
                if (_phenotypeFlagsController.Flags.DeveloperModeFeature.EnableDevmodeSideloading)
                {
                    scopesToManage.Add(ObserveRuntimeSettingsStatesAsync(cancellationToken));
                }

                // Waits on the observers as a group through Tasks.WhenAllCompletedOrAnyFaulted
                // before the finally block runs.
                await Tasks.WhenAllCompletedOrAnyFaulted(scopesToManage);
            }
            finally
            {
                _systemEventsListener.SuspendResumeObserved -= EnsureTimeInSyncAfterWindowsSessionResumeEvent;
            }
        }

        /// <summary>
        /// Observes merged global state from recorder client and sends it to the Emulator.
        /// </summary>
        private async Task ObserveMergedGlobalStateAsync(CancellationToken ct)
        {
            // Yields the latest merged global state from the recorder state assigned in
            // CreateKiwiEmulator.
            await foreach (var globalState in _recorderState.LatestMergedGlobalStateAsync(ct))
            {
                // States that arrive while the emulator is not running healthy are dropped, not
                // queued. Only a later state reaches the emulator once it is healthy again.
                if (ObservableKiwiEmulatorState.GetCurrentState().IsRunningHealthy())
                {
                    // The global state is sent as serialized protobuf bytes rather than as a typed
                    // message.
                    var request = new GlobalStateRequest { SerializedGlobalState = globalState.ToByteString() };
                    try
                    {
                        await RequestController.SendGlobalStateAsync(request);
                    }
                    catch (Exception e)
                    {
                        // A failed send is logged and the loop keeps going, so one error does not
                        // stop later global states from being delivered.
                        _log.Error($"sending GlobalState to kiwi emulator failed: {e}");
                    }
                }
            }
        }

        /// <summary>
        /// Observes the runtime settings and syncs the emulator accordingly.
        /// </summary>
        private async Task ObserveRuntimeSettingsStatesAsync(CancellationToken cancellationToken)
        {
            // The identity selector iterates every change of the combined value, and the first
            // tuple element is ignored.
            await foreach (var (_, developerModeState) in _developerModeCombinedObservable.AllChangesOfAsync(
                               runtimeSettings => runtimeSettings, cancellationToken))
            {
                // Nothing is sent while the guest is disconnected. Because connection status is
                // part of the combined value, a reconnect yields a new value and the current
                // developer-mode state is sent again.
                if (developerModeState.IsGuestConnected)
                {
                    // Only formats DevState for the log line, with a null state shown as "null".
                    var devState = developerModeState.DevState?.ToString() ?? "null";
                    _log.Info($"Runtime settings developer mode state changed, syncing with emulator. ",
                        $"DeveloperModeState: {devState}");
                    // Unlike the global-state loop, this call is not wrapped in a try/catch, so a
                    // failure here is not caught and ends this observer.
                    await RequestController.UpdateDeveloperModeAsync(new UpdateDeveloperModeRequest
                    {
                        DeveloperModeState = developerModeState.DevState
                    });
                }
            }
        }

        /// <summary>
        /// Observes User Settings and resend to the Emulator when there is any change
        /// </summary>
        private async Task ObserveUserSettingsStatesAsync(CancellationToken cancellationToken)
        {
            // Every user-settings change is forwarded, with no check on emulator connection state
            // at this point.
            await foreach (var settings in _userSettingsModule.ObservableSettingsState.AllChangesAsync(cancellationToken))
            {
                BroadcastUserSettings(settings);
            }
        }

        /// <summary>
        /// Observes access token changes from recorder and sends them to the Kiwi VM.
        ///
        /// Recorder is currently the only module observed that uses an auth token. If more modules start to need an auth token,
        /// we should move this function elsewhere (to its own class
        /// reacting to the global state).
        /// </summary>
        private async Task SynchronizeRecorderAuthTokenToKiwiAsync(CancellationToken cancellationToken)
        {
            // The auth token is masked to null whenever the host connection is not Connected. A
            // disconnect therefore becomes a change to null, and a reconnect becomes a change back
            // to the token.
            _recorderAuthTokenForKiwi = _recorderLogger.RecorderAuthToken.Combine(
                _kiwiEmulatorState,
                (authToken, state) =>
                {
                    if (state.Host != KiwiEmulatorState.Types.ConnectionStatus.Connected)
                    {
                        return null;
                    }

                    return authToken;
                });

            // Uses the latest changes of the token, so a burst of quick token updates may deliver
            // only the newest one.
            await foreach (var (_, token) in _recorderAuthTokenForKiwi.LatestChangesOfAsync(token => token, cancellationToken))
            {
                // A null token means the host is disconnected, so nothing is sent. On reconnect,
                // the value changing from null back to the token causes it to be sent again.
                if (token != null)
                {
                    _log.Info("syncing access token with emulator.");

                    await RequestController.SetAuthTokenAsync(new SetAuthTokenRequest { AuthToken = token });
                }
            }
        }
    }
}

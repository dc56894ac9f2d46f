/*
 * Builds metric records for game install, cancel, uninstall, update, metadata and launch-failure
 * events and sends them to an IRecorderLogger as instant events. Install-lifecycle events go
 * through ProcessAndLogInstallEvent, which passes each one to a per-instance
 * AppLibraryRecorderEventStreamProcessorLite. The processor decides which events are actually
 * logged, and the record details built for the current call are attached to each of them.
 * Uninstall, update, metadata and sideload events skip the processor and go straight to the
 * logger. Any events the processor still holds are flushed on Dispose, so the processor's state
 * lives across calls on one instance until disposal. A shared set of helpers builds the
 * RecordDetails, adding library size, deep link, referrer, network connectivity, emulator state or
 * exit details as each event requires.
 */
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Emulator;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Service.Recorder.API.MetricsAttribution;
using Google.Play.Games.Service.Util;
using Google.Play.Games.Utils.AutoFactory;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using Google.Hpe.Service.AppSession;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Service.UI;
using Google.Hpe.Service.UserSettings;
using static Google.Hpe.Service.V1.AndroidInstallSession.Types;
using static Google.Hpe.Service.KiwiEmulator.Stopping.Types;
using static Google.Hpe.Service.V1.PcsSystemHealthReport.Types;
using static Google.Play.Games.Metrics.AppInstallDetails.Types;
using static Google.Play.Games.Metrics.EmulatorStateDetails.Types;
using static Google.Play.Games.Metrics.SystemNetworkDetails.Types;
using static Google.Hpe.Service.V1.ProtoExtensions;

namespace Google.Hpe.Service.AppLibrary.Metrics
{
    /// <summary> Wrapper around the details as well as the recorder object needed to log the events. </summary>
    public class AppLibraryRecorderWrapper : IAppLibraryRecorderWrapper, IDisposable
    {
        /// <summary>
        /// One logger for the whole type. Every instance writes its text traces here; the metric
        /// records go to _recorderLoggerRef instead.
        /// </summary>
        private static readonly Logger _log = Logger.ForEnclosingType();
        /// <summary>
        /// Descriptor sent with a cancel-attempt event when no download progress is known.
        /// LogCancelInstallAttemptForPcGame and LogCancelInstallAttemptWithoutDownloadPercentage
        /// both send it, so a value of -1 marks a cancel that has no percentage.
        /// </summary>
        public const int DownloadNotStarted = -1;
        /// <summary>
        /// Base value for update-event descriptors. It is 100 when game auto-update is enabled and
        /// twice that, 200, when it is disabled. A failure or ignore reason is added on top, so the
        /// hundreds digit carries the setting and the remainder carries the reason.
        /// </summary>
        private const long AutoUpdateUserSettingsOffset = 100;
        private readonly IAppLibrarySystemState _systemState;
        private readonly IRecorderLogger _recorderLoggerRef;
        private readonly IUserSettingsController _userSettingsController;
        /// <summary>
        /// True only when bug filing is enabled and the lifecycle reporting audit flag is on. It
        /// turns on extra text logging in LogInstallAttempt and LogCancelInstallIgnored. It does
        /// not change what is recorded.
        /// </summary>
        private readonly bool _isDebugMode;
        private readonly AppType _appType;
        /// <summary>
        /// Stateful filter for install-lifecycle events. ProcessAndLogInstallEvent feeds it one
        /// event at a time, and OnShutdown drains it. Each wrapper instance owns its own processor,
        /// so events from one instance are never mixed with another's.
        /// </summary>
        private readonly IInstallEventStreamProcessor _eventStreamProcessor;
        /// <summary>
        /// Read only when building Android cancel records. It supplies the current emulator state
        /// and, when the emulator is stopping, its exit details.
        /// </summary>
        private readonly IAsyncObservable<Emulator.EmulatorState> _observableEmulatorState;
        /// <summary>
        /// Current app library snapshot. It is read for the game library size on every
        /// GetRecordDetails call and for the pending download count on Android cancel records.
        /// </summary>
        private readonly MutableProtoObservable<AppLibraryModuleState> _observableAppLibraryModuleState;
        private readonly int _appLibraryVersion;
        private readonly IMetricsAttributionModule _metricsAttributionModuleRef;
        private readonly IInstallIntentAttributesManager _installIntentAttributesManager;

        /// <summary>
        /// Injected parameters come from the Factory's stored services. The rest are passed to
        /// Factory.Create by the caller.
        /// </summary>
        [AutoFactory(FactoryBaseType = typeof(IAppLibraryRecorderWrapper.IFactory))]
        public AppLibraryRecorderWrapper([Injected] IAppLibrarySystemState systemState,
            IUserSettingsController userSettingsController,
            IPhenotypeFlagsController phenotypeFlagsController,
            [Injected] IBugFilingService bugFilingServiceRef,
            [Injected] IEmulatorModule emulatorModule,
            [Injected] IMetricsAttributionModule metricsAttributionModuleRef,
            IRecorderLogger recorderLoggerRef,
            AppType appType,
            MutableProtoObservable<AppLibraryModuleState> observableAppLibraryModuleState,
            int appLibraryVersion,
            IInstallIntentAttributesManager installIntentAttributesManager)
        {
            // Each dependency that is stored is null-checked here, so a missing one fails at
            // construction rather than when the first event is logged.
            _systemState = Require.NotNull(systemState);
            _recorderLoggerRef = Require.NotNull(recorderLoggerRef);
            _userSettingsController = Require.NotNull(userSettingsController);
            _observableEmulatorState = Require.NotNull(emulatorModule.ObservableEmulatorState);
            _observableAppLibraryModuleState = Require.NotNull(observableAppLibraryModuleState);
            _appType = appType;
            // Both conditions must hold. If either bug filing or the phenotype audit flag is off,
            // the debug traces stay off.
            _isDebugMode = bugFilingServiceRef.BugFilingEnabled() &&
                phenotypeFlagsController.Flags.AppLibraryFeature.EnableLifecycleReportingAudit;

            _log.Info($"Creating AppLibraryRecorderEventStreamProcessorLite");
            // A new processor is created here instead of being injected. Its buffered state
            // therefore belongs to this wrapper and ends with Dispose.
            _eventStreamProcessor = new AppLibraryRecorderEventStreamProcessorLite();
            _appLibraryVersion = appLibraryVersion;
            _metricsAttributionModuleRef = Require.NotNull(metricsAttributionModuleRef);
            _installIntentAttributesManager = Require.NotNull(installIntentAttributesManager);
        }

        #region AppLibraryRecorderWrapper Implementation
        /// <summary>
        /// Records the start of an install, with the event source cast to long as the descriptor.
        /// The event goes through the stream processor, so it may be logged together with other
        /// events, or held back, depending on what the processor returns.
        /// </summary>
        public void LogInstallAttempt(string packageName,
            string attemptId,
            AttemptEventSourceWrapper.Types.AttemptEventSource eventSource,
            bool isDebugInstall,
            AppInstallDetails.Types.AcquisitionState? acquisitionState,
            string deepLinkUrl = null,
            string referrer = null,
            bool? forHypervisorContinuation = null,
            DynastyGameInstallationFlow? dynastyGameInstallationFlow = null)
        {
            // Audit mode adds a stack trace so the caller that reported the attempt can be traced.
            // The trace appears only in text logs, never in the metric record.
            if (_isDebugMode)
            {
                _log.Debug($"Install attempt for {packageName}");
                _log.Debug($"{AppLibraryRecorderEventStreamProcessorBase.TrimStackTrace(new StackTrace())}");
            }
            // Debug installs are logged as text and produce no metric. This keeps developer
            // installs out of the install funnel, and the processor never sees them.
            if (isDebugInstall)
            {
                _log.Info($"({packageName}|{attemptId}): Debug install attempt not recording");
            }
            else
            {
                _log.Info($"({packageName}|{attemptId}):",
                    $"Recording BssInstallGameAttempt with source {eventSource}");
                // Passing true with FirstTimeMetric.InstallApplication asks the attribution module
                // for client state details and to set its first-time field for this metric. The
                // result is attached to the attempt record.
                ClientStateDetails clientStateDetails =
                    _metricsAttributionModuleRef.GenerateClientStateDetailsAndSetFirstTimeField(
                        FirstTimeMetric.InstallApplication, true);

                // Uses GetRecordDetails without connectivity details. Unlike success and failure
                // events, attempt records carry no network state.
                ProcessAndLogInstallEvent(BattlestarEventCode.BssInstallGameAttempt, (long)eventSource, packageName, attemptId,
                    GetRecordDetails(packageName, attemptId, acquisitionState, deepLinkUrl, referrer,
                        forHypervisorContinuation, clientStateDetails, dynastyGameInstallationFlow));
            }
        }

        /// <summary>
        /// Marks the end of a PC game download. There is no descriptor and no client state details,
        /// but internet connectivity is included so download outcomes can be related to network
        /// state.
        /// </summary>
        public void LogInstallPcGameDownloadSuccess(
            string packageName,
            string attemptId,
            bool isDebugInstall,
            string deepLinkUrl = null,
            string referrer = null,
            DynastyGameInstallationFlow? dynastyGameInstallationFlow = null)
        {
            if (isDebugInstall)
            {
                _log.Info($"({packageName}|{attemptId}): Debug install download success not recording");

            }
            else
            {
                _log.Info($"({packageName}|{attemptId}): Recording BssInstallGameDownloadSuccess");
                ProcessAndLogInstallEvent(
                    BattlestarEventCode.BssInstallGameDownloadSuccess,
                    null,
                    packageName,
                    attemptId,
                    GetRecordDetailsWithInternetConnectivityState(
                        packageName,
                        attemptId,
                        acquisitionState: null,
                        deepLinkUrl,
                        referrer,
                        forHypervisorContinuation: null,
                        clientStateDetails: null, dynastyGameInstallationFlow));
            }
        }

        /// <summary>
        /// Records a finished install, with no descriptor. Client state details are generated with
        /// InstallApplicationSuccess and true, and the record includes network connectivity.
        /// </summary>
        public void LogInstallSuccess(string packageName,
            string attemptId,
            bool isDebugInstall,
            AppInstallDetails.Types.AcquisitionState? acquisitionState,
            string deepLinkUrl = null,
            string referrer = null,
            bool? forHypervisorContinuation = null,
            DynastyGameInstallationFlow? dynastyGameInstallationFlow = null)
        {
            if (isDebugInstall)
            {
                _log.Info($"({packageName}|{attemptId}): Debug install success not recording");
            }
            else
            {
                _log.Info($"({packageName}|{attemptId}): Recording BssInstallGameSuccess");
                ClientStateDetails clientStateDetails =
                    _metricsAttributionModuleRef.GenerateClientStateDetailsAndSetFirstTimeField(
                        FirstTimeMetric.InstallApplicationSuccess, true);

                ProcessAndLogInstallEvent(BattlestarEventCode.BssInstallGameSuccess, null, packageName, attemptId,
                    GetRecordDetailsWithInternetConnectivityState(packageName, attemptId, acquisitionState,
                        deepLinkUrl, referrer, forHypervisorContinuation, clientStateDetails, dynastyGameInstallationFlow));
            }
        }

        /// <summary>
        /// The ignore reason is cast to long and becomes the descriptor. This path builds details
        /// without connectivity and does not pass a Dynasty installation flow, so that field stays
        /// unset on ignored records.
        /// </summary>
        public void LogInstallIgnored(
            InstallIgnoredReasonWrapper.Types.InstallIgnoredReason ignoredReason,
            string packageName,
            string attemptId,
            bool isDebugInstall,
            AppInstallDetails.Types.AcquisitionState? acquisitionState,
            string deepLinkUrl = null,
            string referrer = null,
            bool? forHypervisorContinuation = null)
        {
            if (isDebugInstall)
            {
                _log.Info($"({packageName}|{attemptId}): Debug install ignored not recording");
            }
            else
            {
                _log.Info($"({packageName}|{attemptId}):",
                    $"Recording BssInstallGameAttemptIgnored with reason {ignoredReason}");
                // Failure-type events call the attribution module with InstallApplicationSuccess
                // and false, whereas a successful install passes true for the same metric.
                ClientStateDetails clientStateDetails =
                    _metricsAttributionModuleRef.GenerateClientStateDetailsAndSetFirstTimeField(
                        FirstTimeMetric.InstallApplicationSuccess, false);

                ProcessAndLogInstallEvent(
                    BattlestarEventCode.BssInstallGameAttemptIgnored,
                    (long)ignoredReason,
                    packageName,
                    attemptId,
                    GetRecordDetails(
                        packageName, 
                        attemptId,
                        acquisitionState,
                        deepLinkUrl,
                        referrer,
                        forHypervisorContinuation,
                        clientStateDetails));
            }
        }

        /// <summary>
        /// The failure reason is the descriptor. The record includes network connectivity and the
        /// optional Dynasty flow but no emulator exit details;
        /// LogInstallFailureWithStoppingReasonAndExitCode logs the same event code with exit
        /// details added.
        /// </summary>
        public void LogInstallFailure(
            FailureReasonWrapper.Types.FailureReason failureReason,
            string packageName,
            string attemptId,
            bool isDebugInstall,
            AppInstallDetails.Types.AcquisitionState? acquisitionState,
            string deepLinkUrl = null,
            string referrer = null,
            bool? forHypervisorContinuation = null,
            DynastyGameInstallationFlow? dynastyGameInstallationFlow = null)
        {
            if (isDebugInstall)
            {
                _log.Info($"({packageName}|{attemptId}): Debug install failure not recording");
            }
            else
            {
                _log.Info($"({packageName}|{attemptId}):",
                    $"Recording BssInstallGameFailure with reason {failureReason}");
                ClientStateDetails clientStateDetails =
                    _metricsAttributionModuleRef.GenerateClientStateDetailsAndSetFirstTimeField(
                        FirstTimeMetric.InstallApplicationSuccess, false);

                ProcessAndLogInstallEvent(
                    BattlestarEventCode.BssInstallGameFailure,
                    (long) failureReason,
                    packageName,
                    attemptId,
                    GetRecordDetailsWithInternetConnectivityState(packageName, attemptId, acquisitionState,
                        deepLinkUrl, referrer, forHypervisorContinuation, clientStateDetails, dynastyGameInstallationFlow));
            }
        }

        /// <summary>
        /// Logs BssInstallGameFailure, the same event code as LogInstallFailure. The difference is
        /// that the record also carries EmulatorExitDetails built from the given stopping reason,
        /// exit code and last known health status, so a failure can be tied to how the emulator
        /// stopped.
        /// </summary>
        public void LogInstallFailureWithStoppingReasonAndExitCode(
            FailureReasonWrapper.Types.FailureReason failureReason,
            StoppingReason stoppingReason,
            int exitCode,
            HealthStatus lastKnownHealthStatus,
            string packageName,
            string attemptId,
            bool isDebugInstall,
            AppInstallDetails.Types.AcquisitionState? acquisitionState,
            string deepLinkUrl = null,
            string referrer = null,
            bool? forHypervisorContinuation = null)
        {
            if (isDebugInstall)
            {
                _log.Info($"({packageName}|{attemptId}): Debug install failure not recording");
            }
            else
            {
                _log.Info($"({packageName}|{attemptId}):",
                    $"Recording BssInstallGameFailure with failure reason {failureReason},",
                    $"stopping reason {stoppingReason}, and health status {lastKnownHealthStatus}");
                ClientStateDetails clientStateDetails =
                    _metricsAttributionModuleRef.GenerateClientStateDetailsAndSetFirstTimeField(
                        FirstTimeMetric.InstallApplicationSuccess, false);

                ProcessAndLogInstallEvent(
                    BattlestarEventCode.BssInstallGameFailure,
                    (long) failureReason,
                    packageName,
                    attemptId,
                    GetRecordDetailsWithStoppingReasonAndExitCode(
                        packageName, 
                        attemptId, 
                        stoppingReason: stoppingReason,
                        exitCode: exitCode, 
                        lastKnownHealthStatus,
                        acquisitionState,
                        deepLinkUrl,
                        referrer, 
                        forHypervisorContinuation,
                        clientStateDetails));
            }
        }

        /// <summary>
        /// Sideload events are not tied to an install attempt. They skip the debug-install check
        /// and the stream processor, and their record has only package and app install details.
        /// </summary>
        public void LogInstallPcGameSideloaded(string packageName)
        {
            _log.Info($"({packageName}): Recording BssInstallPcGameSideloaded");
            _recorderLoggerRef.LogInstantEvent(
                 BattlestarEventCode.BssInstallPcGameSideloaded,
                 CreateRecordDetailsWithAppInstallDetails(packageName));
        }

        /// <summary>
        /// Mirrors LogInstallPcGameSideloaded with a different event code. The record is built by
        /// the same helper, with no attempt id.
        /// </summary>
        public void LogUninstallPcGameSideunloaded(string packageName)
        {
            _log.Info($"({packageName}): Recording BssInstallPcGameSideunloaded");
            _recorderLoggerRef.LogInstantEvent(
                 BattlestarEventCode.BssInstallPcGameSideunloaded,
                 CreateRecordDetailsWithAppInstallDetails(packageName));
        }

        /// <summary>
        /// A failure that can be retried gets its own event code, with the failure reason as
        /// descriptor. Apart from that, its details match LogInstallFailure, minus the Dynasty
        /// flow.
        /// </summary>
        public void LogInstallRetriableFailure(
            FailureReasonWrapper.Types.FailureReason failureReason,
            string packageName,
            string attemptId,
            bool isDebugInstall,
            AppInstallDetails.Types.AcquisitionState? acquisitionState,
            string deepLinkUrl = null,
            string referrer = null,
            bool? forHypervisorContinuation = null)
        {
            if (isDebugInstall)
            {
                _log.Info($"({packageName}|{attemptId}): Debug install retry failure not recording");
            }
            else
            {
                _log.Info($"({packageName}|{attemptId}):",
                    $"Recording BssInstallGameRetriableFailure with reason {failureReason}");
                ClientStateDetails clientStateDetails =
                    _metricsAttributionModuleRef.GenerateClientStateDetailsAndSetFirstTimeField(
                        FirstTimeMetric.InstallApplicationSuccess, false);

                ProcessAndLogInstallEvent(
                    BattlestarEventCode.BssInstallGameRetriableFailure,
                    (long) failureReason,
                    packageName,
                    attemptId,
                    GetRecordDetailsWithInternetConnectivityState(
                        packageName,
                        attemptId,
                        acquisitionState,
                        deepLinkUrl,
                        referrer,
                        forHypervisorContinuation,
                        clientStateDetails));
            }
        }

        /// <summary>
        /// Logs the host-state failure event with the state as descriptor, plus emulator exit
        /// details. LogInstallHostSystemStateFailure logs the same event code with disk space
        /// details instead of exit details.
        /// </summary>
        public void LogInstallHostSystemStateFailureWithStoppingReasonAndExitCode(
            HostSystemStateWrapper.Types.HostSystemState state,
            StoppingReason stoppingReason,
            int exitCode,
            HealthStatus lastKnownHealthStatus,
            string packageName,
            string attemptId,
            bool isDebugInstall,
            AppInstallDetails.Types.AcquisitionState? acquisitionState,
            string deepLinkUrl = null,
            string referrer = null,
            bool? forHypervisorContinuation = null)
        {

            if (isDebugInstall)
            {
                _log.Info($"({packageName}|{attemptId}): Debug install system failure not recording");
            }
            else
            {
                _log.Info($"({packageName}|{attemptId}):",
                    $"Recording LogInstallHostSystemStateFailureWithStoppingReason with state {state},",
                    $"stopping reason {stoppingReason}, and health status {lastKnownHealthStatus}");

                ClientStateDetails clientStateDetails =
                    _metricsAttributionModuleRef.GenerateClientStateDetailsAndSetFirstTimeField(
                        FirstTimeMetric.InstallApplicationSuccess, false);
                // BssInstallGameHostSystemStateFailure is shared with
                // LogInstallHostSystemStateFailure. Only the record details tell the two cases
                // apart.
                ProcessAndLogInstallEvent(
                    BattlestarEventCode.BssInstallGameHostSystemStateFailure,
                    (long) state,
                    packageName,
                    attemptId,
                    GetRecordDetailsWithStoppingReasonAndExitCode(
                        packageName,
                        attemptId,
                        stoppingReason: stoppingReason,
                        exitCode: exitCode,
                        lastKnownHealthStatus: lastKnownHealthStatus,
                        acquisitionState,
                        deepLinkUrl,
                        referrer,
                        forHypervisorContinuation,
                        clientStateDetails));
            }
        }

        /// <summary>
        /// Optional disk space details go onto the record next to network connectivity. When the
        /// argument is null, the HostDiskSpaceDetails field is left null.
        /// </summary>
        public void LogInstallHostSystemStateFailure(
            HostSystemStateWrapper.Types.HostSystemState state,
            string packageName,
            string attemptId,
            bool isDebugInstall,
            AppInstallDetails.Types.AcquisitionState? acquisitionState,
            string deepLinkUrl = null,
            string referrer = null,
            bool? forHypervisorContinuation = null,
            HostDiskSpaceDetails hostDiskSpaceDetails = null)
        {
            if (isDebugInstall)
            {
                _log.Info($"({packageName}|{attemptId}): Debug install system failure not recording");
            }
            else
            {
                _log.Info($"({packageName}|{attemptId}):",
                    $"Recording BssInstallGameHostSystemStateFailure with reason {state}");
                ClientStateDetails clientStateDetails =
                    _metricsAttributionModuleRef.GenerateClientStateDetailsAndSetFirstTimeField(
                        FirstTimeMetric.InstallApplicationSuccess, false);

                ProcessAndLogInstallEvent(
                    BattlestarEventCode.BssInstallGameHostSystemStateFailure,
                    (long) state,
                    packageName,
                    attemptId,
                    GetRecordDetailsWithInternetConnectivityState(
                        packageName,
                        attemptId,
                        acquisitionState,
                        deepLinkUrl,
                        referrer,
                        forHypervisorContinuation,
                        clientStateDetails,
                        hostDiskSpaceDetails: hostDiskSpaceDetails));
            }
        }

        /// <summary>
        /// The uninstall events in this group are logged directly, with no attempt id, no
        /// debug-install check and no stream processor. Each record holds only the app type,
        /// library version and package name.
        /// </summary>
        public void LogUninstallAttempt(string packageName)
        {
            _recorderLoggerRef.LogInstantEvent(
                BattlestarEventCode.BssUninstallGameAttempt,
                CreateRecordDetailsWithAppInstallDetails(packageName));
        }

        public void LogUninstallSuccess(string packageName)
        {
            _recorderLoggerRef.LogInstantEvent(
                BattlestarEventCode.BssUninstallGameSuccess,
                CreateRecordDetailsWithAppInstallDetails(packageName));
        }

        public void LogUninstallIgnored(string packageName)
        {
            _recorderLoggerRef.LogInstantEvent(
                BattlestarEventCode.BssUninstallGameIgnored,
                CreateRecordDetailsWithAppInstallDetails(packageName));
        }

        /// <summary>
        /// The uninstall failure reason becomes the descriptor. Package details are added only when
        /// packageName is non-empty.
        /// </summary>
        public void LogUninstallFailure(UninstallFailureReasonWrapper.Types.UninstallFailureReason failureReason, string packageName)
        {
            _recorderLoggerRef.LogInstantEventWithDescriptor(
                BattlestarEventCode.BssUninstallGameFailure,
                (long) failureReason,
                CreateRecordDetailsWithAppInstallDetails(packageName));
        }

        /// <summary>
        /// PC cancel attempts always send DownloadNotStarted (-1) as the descriptor, and build
        /// plain install details. The Android cancel path adds emulator state and pending
        /// downloads; this one does not.
        /// </summary>
        public void LogCancelInstallAttemptForPcGame(string packageName,
            string attemptId, bool isDebugInstall = false)
        {
            if (isDebugInstall)
            {
                _log.Info($"({packageName}|{attemptId}): Debug install cancel attempt not recording");
            }
            else
            {
                _log.Info($"({packageName}|{attemptId}): Recording BssInstallGameCancelAttempt");

                ProcessAndLogInstallEvent(
                    BattlestarEventCode.BssInstallGameCancelAttempt,
                    DownloadNotStarted,
                    packageName,
                    attemptId,
                    GetRecordDetails(packageName, attemptId));
            }
        }

        /// <summary>
        /// Forwards with downloadPercentage set to DownloadNotStarted. The Android cancel record is
        /// still built, so emulator state and the pending download count are included.
        /// </summary>
        public void LogCancelInstallAttemptWithoutDownloadPercentage(string packageName, string attemptId = null, bool isDebugInstall = false)
        {
            LogCancelInstallAttemptWithDownloadPercentage(packageName, attemptId, DownloadNotStarted, isDebugInstall);
        }

        /// <summary>
        /// The download percentage itself is the descriptor. For example, a cancel at 40% is logged
        /// with descriptor 40, and one before any download with -1.
        /// </summary>
        public void LogCancelInstallAttemptWithDownloadPercentage(string packageName,
            string attemptId,
            int downloadPercentage, bool isDebugInstall)
        {
            if (isDebugInstall)
            {
                _log.Info($"({packageName}|{attemptId}): Debug install cancel attempt not recording");
            }
            else
            {
                _log.Info($"({packageName}|{attemptId}): Recording BssInstallGameCancelAttempt",
                    $"with download progress {downloadPercentage}%");
                // Built before the event reaches the processor. The emulator state and pending
                // download count in the record are therefore taken at the moment of the cancel.
                RecordDetails recordDetails = GetRecordDetailsForCancelAndroidAppInstallAttempt(packageName, attemptId);
                ProcessAndLogInstallEvent(BattlestarEventCode.BssInstallGameCancelAttempt, downloadPercentage,
                    packageName, attemptId, recordDetails);
            }
        }

        /// <summary>
        /// Logs the cancel success with a descriptor of 0. Its details include acquisition state
        /// and the Dynasty flow, but no client state, connectivity or emulator data.
        /// </summary>
        public void LogCancelPcInstallSuccess(string packageName,
            string attemptId,
            bool isDebugInstall,
            AppInstallDetails.Types.AcquisitionState? acquisitionState = null,
            DynastyGameInstallationFlow? dynastyGameInstallationFlow = null)
        {
            if (isDebugInstall)
            {
                _log.Info($"({packageName}|{attemptId}): Debug install cancel success not recording");
            }
            else
            {
                _log.Info($"({packageName}|{attemptId}): Recording BssInstallGameCancelSuccess");
                ProcessAndLogInstallEvent(
                    BattlestarEventCode.BssInstallGameCancelSuccess,
                    0,
                    packageName,
                    attemptId,
                    GetRecordDetails(packageName, attemptId, acquisitionState, dynastyGameInstallationFlow: dynastyGameInstallationFlow));
            }
        }

        /// <summary>
        /// The host system state becomes the descriptor. The record uses the Android cancel
        /// builder, so it adds emulator state and the pending download count to the client state
        /// details.
        /// </summary>
        public void LogCancelAndroidInstallSuccess(
            HostSystemStateWrapper.Types.HostSystemState state,
            string packageName,
            string attemptId,
            bool isDebugInstall,
            AppInstallDetails.Types.AcquisitionState? acquisitionState = null)
        {
            if (isDebugInstall)
            {
                _log.Info($"({packageName}|{attemptId}): Debug install cancel success not recording");
            }
            else
            {
                _log.Info($"({packageName}|{attemptId}): Recording BssInstallGameCancelSuccess");
                ClientStateDetails clientStateDetails =
                    _metricsAttributionModuleRef.GenerateClientStateDetailsAndSetFirstTimeField(
                        FirstTimeMetric.InstallApplicationSuccess, false);

                ProcessAndLogInstallEvent(
                    BattlestarEventCode.BssInstallGameCancelSuccess,
                    (long)state,
                    packageName,
                    attemptId,
                    GetRecordDetailsForCancelAndroidAppInstallAttempt(packageName,
                        attemptId,
                        acquisitionState,
                        clientStateDetails: clientStateDetails));
            }
        }

        /// <summary>
        /// Logged directly rather than through the stream processor. attemptId appears only in the
        /// text log; the metric record holds only the package, app install details and optional
        /// Dynasty flow.
        /// </summary>
        public void LogCancelInstallFailure(FailureReasonWrapper.Types.FailureReason failureReason,
            string packageName,
            string attemptId = null,
            bool isDebugInstall = false,
            DynastyGameInstallationFlow? dynastyGameInstallationFlow = null)
        {
            if (isDebugInstall)
            {
                _log.Info($"({packageName}|{attemptId}): Debug install cancel failure not recording");
            }
            else
            {
                _log.Info($"({packageName}|{attemptId}):",
                    $"Recording BssInstallGameCancelFailure with reason {failureReason}");
                _recorderLoggerRef.LogInstantEventWithDescriptor(
                    BattlestarEventCode.BssInstallGameCancelFailure,
                    (long) failureReason,
                    CreateRecordDetailsWithAppInstallDetails(packageName, dynastyGameInstallationFlow));
            }
        }

        /// <summary>
        /// WPK extraction success has no descriptor. The positional nulls leave acquisition state,
        /// deep link, referrer and continuation unset, so the record carries library size,
        /// connectivity and the optional Dynasty flow.
        /// </summary>
        public void LogInstallPcGameWpkExtractSuccess(
            string packageName,
            string attemptId,
            bool isDebugInstall,
            DynastyGameInstallationFlow? dynastyGameInstallationFlow = null)
        {
            if (isDebugInstall)
            {
                _log.Info($"({packageName}|{attemptId}): Debug install WPK extraction success not recording");
            }
            else
            {
                _log.Info($"({packageName}|{attemptId}): Recording BssInstallPcGameWpkExtractSuccess");
                ProcessAndLogInstallEvent(
                    BattlestarEventCode.BssInstallPcGameWpkExtractSuccess,
                    null,
                    packageName,
                    attemptId,
                    GetRecordDetailsWithInternetConnectivityState(
                        packageName,
                        attemptId,
                        null,
                        null,
                        null,
                        null,
                        clientStateDetails: null,
                        dynastyGameInstallationFlow));
            }
        }

        /// <summary>
        /// There is no isDebugInstall parameter, so every ignored cancel is recorded. Audit mode
        /// only adds a text line.
        /// </summary>
        public void LogCancelInstallIgnored(string packageName,
            CancelIgnoredReasonWrapper.Types.CancelIgnoredReason ignoreReason)
        {
            if (_isDebugMode)
            {
                _log.Info($"Cancel ignored for {packageName}");
            }

            _recorderLoggerRef.LogInstantEventWithDescriptor(
                BattlestarEventCode.BssInstallGameCancelIgnored,
                (long) ignoreReason,
                CreateRecordDetailsWithAppInstallDetails(packageName));
        }

        /// <summary>
        /// The descriptor is the auto-update setting alone: 100 when auto-update is on and 200 when
        /// it is off.
        /// </summary>
        public void LogManualGameUpdateAttempt(string packageName)
        {
            _recorderLoggerRef.LogInstantEventWithDescriptor(
                BattlestarEventCode.BssManualAppUpdateAttempt,
                GetAutoUpdateSettingDescriptor(),
                CreateRecordDetailsWithAppInstallDetails(packageName));
        }

        /// <summary>
        /// The descriptor combines the auto-update setting with the ignore reason. For example,
        /// reason 3 with auto-update off gives 200 + 3 = 203.
        /// </summary>
        public void LogManualGameUpdateIgnored(
            UpdateIgnoredReasonWrapper.Types.UpdateIgnoredReason ignoredReason,
            string packageName)
        {
            _recorderLoggerRef.LogInstantEventWithDescriptor(
                BattlestarEventCode.BssManualAppUpdateIgnored,
                GetAutoUpdateSettingDescriptorForEventReason((long) ignoredReason),
                CreateRecordDetailsWithAppInstallDetails(packageName));
        }

        public void LogManualGameUpdateSuccess(string packageName)
        {
            _recorderLoggerRef.LogInstantEventWithDescriptor(
                BattlestarEventCode.BssManualAppUpdateSuccess,
                GetAutoUpdateSettingDescriptor(),
                CreateRecordDetailsWithAppInstallDetails(packageName));
        }

        /// <summary>
        /// The failure reason is added to the auto-update base, so the same reason gives a
        /// different descriptor for each setting.
        /// </summary>
        public void LogManualGameUpdateFailure(FailureReasonWrapper.Types.FailureReason failureReason,
            string packageName)
        {
            _recorderLoggerRef.LogInstantEventWithDescriptor(
                BattlestarEventCode.BssManualAppUpdateFailure,
                GetAutoUpdateSettingDescriptorForEventReason((long) failureReason),
                CreateRecordDetailsWithAppInstallDetails(packageName));
        }

        public void LogManualGameUpdateRetriableFailure(FailureReasonWrapper.Types.FailureReason failureReason,
            string packageName)
        {
            _recorderLoggerRef.LogInstantEventWithDescriptor(
                BattlestarEventCode.BssManualAppUpdateRetriableFailure,
                GetAutoUpdateSettingDescriptorForEventReason((long) failureReason),
                CreateRecordDetailsWithAppInstallDetails(packageName));
        }

        /// <summary>
        /// Adds the host state to the auto-update base and attaches optional disk space details.
        /// This lets disk-related update failures carry the measured space.
        /// </summary>
        public void LogManualGameUpdateHostSystemStateFailure(HostSystemStateWrapper.Types.HostSystemState state,
            string packageName, HostDiskSpaceDetails hostDiskSpaceDetails = null)
        {
            _recorderLoggerRef.LogInstantEventWithDescriptor(
                BattlestarEventCode.BssManualAppUpdateHostSystemStateFailure,
                GetAutoUpdateSettingDescriptorForEventReason((long) state),
                CreateRecordDetailsWithAppInstallDetails(packageName, hostDiskSpaceDetails: hostDiskSpaceDetails));
        }

        /// <summary>
        /// The default descriptor of 0 adds nothing to the base. A call without a descriptor
        /// therefore logs 100 or 200, depending on the auto-update setting.
        /// </summary>
        public void LogGameUpdateSuccess(string packageName, long eventDescriptor = 0)
        {
            _recorderLoggerRef.LogInstantEventWithDescriptor(
                BattlestarEventCode.BssGameUpdateSuccess,
                GetAutoUpdateSettingDescriptorForEventReason(eventDescriptor),
                CreateRecordDetailsWithAppInstallDetails(packageName));
        }

        /// <summary>
        /// Same descriptor scheme as the manual update failures, under the non-manual update event
        /// code.
        /// </summary>
        public void LogGameUpdateFailure(FailureReasonWrapper.Types.FailureReason failureReason,
            string packageName)
        {
            _recorderLoggerRef.LogInstantEventWithDescriptor(
                BattlestarEventCode.BssGameUpdateFailure,
                GetAutoUpdateSettingDescriptorForEventReason((long) failureReason),
                CreateRecordDetailsWithAppInstallDetails(packageName));
        }

        public void LogGameUpdateRetriableFailure(FailureReasonWrapper.Types.FailureReason failureReason,
            string packageName)
        {
            _recorderLoggerRef.LogInstantEventWithDescriptor(
                BattlestarEventCode.BssGameUpdateRetriableFailure,
                GetAutoUpdateSettingDescriptorForEventReason((long) failureReason),
                CreateRecordDetailsWithAppInstallDetails(packageName));
        }

        /// <summary>
        /// Adds the host state to the auto-update base. Disk space details are copied onto the
        /// record only when they are given.
        /// </summary>
        public void LogGameUpdateHostSystemStateFailure(HostSystemStateWrapper.Types.HostSystemState systemState,
            string packageName, HostDiskSpaceDetails hostDiskSpaceDetails = null)
        {
            _recorderLoggerRef.LogInstantEventWithDescriptor(
                BattlestarEventCode.BssGameUpdateHostSystemStateFailure,
                GetAutoUpdateSettingDescriptorForEventReason((long) systemState),
                CreateRecordDetailsWithAppInstallDetails(packageName, hostDiskSpaceDetails: hostDiskSpaceDetails));
        }

        /// <summary>
        /// The fetch failure reason is logged as a raw descriptor, without the auto-update offset.
        /// </summary>
        public void LogGameMetadataFetchFailure(GameMetadataFetchFailureReasonWrapper.Types.GameMetadataFetchFailureReason failureReason, string packageName)
        {
            _recorderLoggerRef.LogInstantEventWithDescriptor(
                BattlestarEventCode.BssGameMetadataFetchFailure,
                (long) failureReason,
                CreateRecordDetailsWithAppInstallDetails(packageName));
        }

        /// <summary>
        /// Cleanup failures are not tied to a package, so no record details are sent at all.
        /// </summary>
        public void LogGameMetadataCleanupFailure(GameMetadataCleanupFailureReasonWrapper.Types.GameMetadataCleanupFailureReason failureReason)
        {
            _recorderLoggerRef.LogInstantEventWithDescriptor(
                BattlestarEventCode.BssGameMetadataCleanupFailure,
                (long) failureReason,
                recordDetails: null);
        }

        /// <summary>
        /// Logs a launch attempt and then its failure, in that order, using one record object. Both
        /// events therefore carry the same new game session id and launch source, so they can be
        /// paired.
        /// </summary>
        public void LogPcGameLaunchAttemptFailure(
            string packageName,
            LaunchPcGameFailureReasonWrapper.Types.LaunchPcGameFailureReason reason,
            V1.LaunchGameSource launchGameSource)
        {
            _log.Info($"({packageName}): Recording BssLaunchPcGameFailure with reason {reason}");
            // Passing true with FirstTimeMetric.Launch sets the launch first-time field on the
            // attribution module before the record is built.
            ClientStateDetails clientStateDetails =
                    _metricsAttributionModuleRef.GenerateClientStateDetailsAndSetFirstTimeField(
                        FirstTimeMetric.Launch, true);
            RecordDetails recordDetails = GetPcGameLaunchEarlyFailureRecordDetails(packageName, launchGameSource,
                clientStateDetails);
            _recorderLoggerRef.LogInstantEvent(BattlestarEventCode.BssLaunchPcGameAttempt, recordDetails);
            _recorderLoggerRef.LogInstantEventWithDescriptor(
                BattlestarEventCode.BssLaunchPcGameFailure,
                (long)reason,
                recordDetails);
        }

        /// <summary>
        /// The queue status becomes the descriptor. The event goes through the stream processor
        /// like other install-lifecycle events.
        /// </summary>
        public void LogInstallQueueStatus(string packageName,
            string attemptId,
            V1.AndroidInstallSession.Types.InstallQueueStatus installQueueStatus,
            bool isDebugInstall,
            AppInstallDetails.Types.AcquisitionState? acquisitionState)
        {
            if (isDebugInstall)
            {
                _log.Info($"({packageName}|{attemptId}): Debug install ignored not recording");
            }
            else
            {
                _log.Info($"({packageName}|{attemptId}): ",
                    $"Recording InstallQueueStatus install event: {installQueueStatus}");
                ProcessAndLogInstallEvent(
                    BattlestarEventCode.BssInstallQueueStatus,
                    (long) installQueueStatus,
                    packageName,
                    attemptId,
                    GetRecordDetails(packageName, attemptId, acquisitionState));
            }
        }

        /// <summary>
        /// Logged directly with only package and app install details. No attempt id is attached.
        /// </summary>
        public void LogGameRemovedFromLibrary(string packageName)
        {
            _log.Info($"({packageName}): Recording BssGameRemovedFromLibrary");
            _recorderLoggerRef.LogInstantEvent(
                BattlestarEventCode.BssGameRemovedFromLibrary,
                CreateRecordDetailsWithAppInstallDetails(packageName));
        }

        #endregion

        #region IDisposable Implementation

        /// <summary>
        /// Disposing flushes any events still held by the stream processor. Calling it before the
        /// logger is torn down keeps those events from being lost.
        /// </summary>
        public void Dispose()
        {
            OnShutdown();
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Returns 100 when game auto-update is enabled and 200 when it is disabled. The current
        /// setting is read on each call.
        /// </summary>
        private long GetAutoUpdateSettingDescriptor()
        {
            return _userSettingsController.GameAutoUpdateEnabled ? AutoUpdateUserSettingsOffset : 2 * AutoUpdateUserSettingsOffset;
        }

        /// <summary>
        /// Only reasons from 0 up to the offset are added to the base. For example, with
        /// auto-update on, a reason of 7 gives 107. A reason of 150 or -1 logs a warning and
        /// returns just 100, so an oversized reason cannot spill into the next hundred.
        /// </summary>
        private long GetAutoUpdateSettingDescriptorForEventReason(long eventReason)
        {
            if (eventReason > AutoUpdateUserSettingsOffset || eventReason < 0)
            {
                _log.Warn("Event reason descriptor number cannot be negative and cannot be greater or equal to",
                    $"the auto update user setting offset of value {AutoUpdateUserSettingsOffset}.",
                    "Creating descriptor without event reason.");
                return GetAutoUpdateSettingDescriptor();
            }
            else
            {
                return GetAutoUpdateSettingDescriptor() + eventReason;
            }
        }

        /// <summary>
        /// Builds the common install record. App type and library version are always set; the other
        /// details are added only for non-null arguments. DeepLinkDetails starts empty and is
        /// removed at the end unless a URL or a continuation flag filled it.
        /// </summary>
        private RecordDetails GetRecordDetails(
            string packageName,
            string attemptId,
            AppInstallDetails.Types.AcquisitionState? acquisitionState = null,
            string deepLinkUrl = null,
            string referrer = null,
            bool? forHypervisorContinuation = null,
            ClientStateDetails clientStateDetails = null,
            DynastyGameInstallationFlow? dynastyGameInstallationFlow = null,
            HostDiskSpaceDetails hostDiskSpaceDetails = null)
        {
            RecordDetails recordDetails = new RecordDetails
            {
                AppInstallDetails = new AppInstallDetails
                {
                    AppType = _appType,
                    AppLibraryVersion = _appLibraryVersion,
                },
                DeepLinkDetails = new DeepLinkDetails(),
                ClientStateDetails = clientStateDetails,
                HostDiskSpaceDetails = hostDiskSpaceDetails,
            };
            // Set by the deep link URL and by the continuation flag. The referrer does not set it,
            // since it goes into GameReferrerDetails instead.
            bool hasAtLeastOneDeepLinkDetail = false;

            // The null check lets an empty package name through, whereas
            // CreateRecordDetailsWithAppInstallDetails drops it.
            if (packageName != null)
            {
                recordDetails.PackageDetails = new PackageDetails
                {
                    PackageName = packageName,
                };
            }
            if (attemptId != null)
            {
                recordDetails.AppInstallDetails.AttemptId = attemptId;
            }

            // Add game library size
            AppLibraryModuleState appLibraryState = _observableAppLibraryModuleState.GetCurrentState();
            // Counts installed PC games plus user-installed Android games across all Android
            // libraries. For example, 2 installed PC games and two libraries with 1 and 3
            // user-installed games give 6.
            recordDetails.AppInstallDetails.GameLibrarySize =
                appLibraryState.PcGames.Values.Count(app => app.IsInstalled()) +
                appLibraryState.AndroidGameLibraries.Values
                    .Sum(lib => lib.AndroidGames.Values.Count(app => app.IsUserInstalled()));

            if (acquisitionState.HasValue)
            {
                var acquisitionStateValue = acquisitionState.GetValueOrDefault();
                // AttemptFreePurchase is true only for AcquisitionState.FreeGame. It is set
                // together with the raw state, and only when a state was given.
                recordDetails.AppInstallDetails.AttemptFreePurchase =
                    acquisitionStateValue == AcquisitionState.FreeGame;
                recordDetails.AppInstallDetails.AcquisitionState = acquisitionStateValue;
            }

            if (deepLinkUrl != null)
            {
                recordDetails.DeepLinkDetails.Url = deepLinkUrl;
                // When parsing fails and yields null, the referrer and source path become empty
                // strings while the raw URL is still kept.
                DeepLinkUtil.DeepLink deepLink = DeepLinkUtil.ParseDeepLinkFromUrl(deepLinkUrl);
                recordDetails.DeepLinkDetails.DocumentReferrer = deepLink?.DocumentReferrer ?? "";
                recordDetails.DeepLinkDetails.SourcePath = deepLink?.SourcePath ?? "";
                hasAtLeastOneDeepLinkDetail = true;
            }

            if (referrer != null)
            {
                // An empty referrer string still produces GameReferrerDetails, but
                // IsGameInstallReferrerPresent is false. A null referrer leaves both unset.
                recordDetails.AppInstallDetails.IsGameInstallReferrerPresent = referrer != "";
                recordDetails.GameReferrerDetails = new GameReferrerDetails
                {
                    Referrer = referrer
                };
            }

            // The continuation flag counts as deep link data even when it is false, so
            // DeepLinkDetails is kept with only this field set.
            if (forHypervisorContinuation.HasValue)
            {
                var forHypervisorContinuationValue = forHypervisorContinuation.GetValueOrDefault();
                recordDetails.DeepLinkDetails.ForHypervisorContinuation = forHypervisorContinuationValue;
                hasAtLeastOneDeepLinkDetail = true;
            }
            if (dynastyGameInstallationFlow.HasValue)
            {
                var dynastyGameInstallationFlowValue = dynastyGameInstallationFlow.GetValueOrDefault();
                recordDetails.AppInstallDetails.DynastyGameInstallationFlow = dynastyGameInstallationFlowValue;
            }

            if (packageName != null)
            {
                // Queried only when there is a package name. Otherwise the purchase flag keeps its
                // default.
                recordDetails.AppInstallDetails.IsPurchasedThroughBattlestar =
                    _installIntentAttributesManager.IsPurchasedThroughBattlestar(packageName);
            }

            // Removes the empty DeepLinkDetails so records without deep link data do not carry an
            // empty section.
            if (!hasAtLeastOneDeepLinkDetail)
            {
                recordDetails.DeepLinkDetails = null;
            }
            return recordDetails;
        }

        /// <summary>
        /// Adds the current internet health-check and network-interface connectivity to the common
        /// record. Both states are read from the system state at the time the record is built.
        /// </summary>
        private RecordDetails GetRecordDetailsWithInternetConnectivityState(
            string packageName,
            string attemptId,
            AppInstallDetails.Types.AcquisitionState? acquisitionState = null,
            string deepLinkUrl = null,
            string referrer = null,
            bool? forHypervisorContinuation = null,
            ClientStateDetails clientStateDetails = null,
            DynastyGameInstallationFlow? dynastyGameInstallationFlow = null,
            HostDiskSpaceDetails hostDiskSpaceDetails = null)
        {
            RecordDetails recordDetails = GetRecordDetails(packageName,
                attemptId,
                acquisitionState,
                deepLinkUrl,
                referrer,
                forHypervisorContinuation,
                clientStateDetails,
                dynastyGameInstallationFlow,
                hostDiskSpaceDetails);

            recordDetails.SystemNetworkDetails = new SystemNetworkDetails
            {
                InternetHealthCheckConnectivityState =
                    ConvertInternetConnectivityState(_systemState.GetInternetHealthCheckConnectivity()),
                NetworkInterfaceConnectivityState =
                    ConvertInternetConnectivityState(_systemState.GetNetworkInterfaceCheckConnectivity())
            };
            return recordDetails;
        }

        /// <summary>
        /// Builds the record for Android install cancels. On top of the common details, it adds the
        /// emulator's state category, the number of Android downloads still pending and, if the
        /// emulator is stopping, its exit details.
        /// </summary>
        private RecordDetails GetRecordDetailsForCancelAndroidAppInstallAttempt(string packageName,
            string attemptId,
            AppInstallDetails.Types.AcquisitionState? acquisitionState = null,
            ClientStateDetails clientStateDetails = null)
        {
            RecordDetails recordDetails =
                GetRecordDetails(packageName, attemptId, acquisitionState, clientStateDetails: clientStateDetails);

            // Stays 0 when no current emulator state is available or when none of the checks below
            // match.
            EmulatorState currentState = 0;
            if (_observableEmulatorState.TryGetCurrentState(out var emulatorState))
            {
                // The checks run in order and the first match wins. For example, StoppingUnhealthy
                // is tested before Stopping, so an unhealthy stop is reported as
                // StoppingUnhealthy.
                if (emulatorState.IsStarting())
                {
                    currentState = EmulatorState.Starting;
                }
                else if (emulatorState.IsInUnhealthyStartState())
                {
                    currentState = EmulatorState.StartingUnhealthy;
                }
                else if (emulatorState.CouldNotStart())
                {
                    currentState = EmulatorState.CouldNotStart;
                }
                else if (emulatorState.IsRunningHealthy())
                {
                    currentState = EmulatorState.RunningHealthy;
                }
                else if (emulatorState.IsRunningUnhealthy())
                {
                    currentState = EmulatorState.RunningUnhealthy;
                }
                else if (emulatorState.IsStoppingUnhealthy())
                {
                    currentState = EmulatorState.StoppingUnhealthy;
                }
                else if (emulatorState.IsStopping())
                {
                    currentState = EmulatorState.Stopping;
                }
                else if(emulatorState.IsNotRunning())
                {
                    currentState = EmulatorState.NotRunning;
                }
            }

            recordDetails.EmulatorStateDetails = new EmulatorStateDetails
            {
                EmulatorState = currentState,
            };
            AppLibraryModuleState appLibraryState = _observableAppLibraryModuleState.GetCurrentState();
            // Counts Android games across all libraries that have a user-initiated install
            // requested or in progress, or an update requested or in progress. A game matching
            // both conditions is counted once.
            recordDetails.AppInstallDetails.PendingDownloadCount = appLibraryState.AndroidGameLibraries.Values.Sum(
                state => state.AndroidGames.Values.Count(app =>
                    app.UserInitiatedInstall?.IsInstallRequestedOrInstalling() == true ||
                    app.InstalledApp?.IsUpdateRequestedOrUpdating() == true));

            // Exit details are copied from the emulator's Stopping record: the reason and health
            // status as ints, and the exit code as is.
            if (emulatorState.IsStopping())
            {
                recordDetails.EmulatorExitDetails = new EmulatorExitDetails
                {
                    StoppingReason = (int) emulatorState.Stopping.StoppingReason,
                    HealthStatus = (int) emulatorState.Stopping.LastKnownHealthStatus,
                    ExitCode = emulatorState.Stopping.ExitCode,
                };
            }

            return recordDetails;
        }

        /// <summary>
        /// Builds the connectivity record and then adds emulator exit details from the arguments.
        /// The Dynasty flow and disk space details are always left unset on this path.
        /// </summary>
        private RecordDetails GetRecordDetailsWithStoppingReasonAndExitCode(
            string packageName,
            string attemptId,
            StoppingReason stoppingReason,
            int exitCode,
            HealthStatus lastKnownHealthStatus,
            AppInstallDetails.Types.AcquisitionState? acquisitionState = null,
            string deepLinkUrl = null,
            string referrer = null,
            bool? forHypervisorContinuation = null,
            ClientStateDetails clientStateDetails = null)
        {
            RecordDetails recordDetails =
                GetRecordDetailsWithInternetConnectivityState(packageName,
                    attemptId,
                    acquisitionState,
                    deepLinkUrl,
                    referrer,
                    forHypervisorContinuation,
                    clientStateDetails,
                    dynastyGameInstallationFlow: null,
                    hostDiskSpaceDetails: null);

            recordDetails.EmulatorExitDetails = new EmulatorExitDetails
            {
                StoppingReason = (int) stoppingReason,
                HealthStatus = (int) lastKnownHealthStatus,
                ExitCode = exitCode,
            };
            return recordDetails;
        }

        /// <summary>
        /// Maps the system's connectivity values one to one onto the metrics enum. Any value not
        /// listed becomes Notspecified instead of throwing.
        /// </summary>
        private InternetConnectivityState ConvertInternetConnectivityState(Connectivity healthCheckConnectivity)
        {
            return healthCheckConnectivity switch
            {
                Connectivity.Connected => InternetConnectivityState.Connected,
                Connectivity.Disconnected => InternetConnectivityState.Disconnected,
                Connectivity.Limited => InternetConnectivityState.Limited,
                Connectivity.Unknown => InternetConnectivityState.Unknown,
                _ => InternetConnectivityState.Notspecified
            };
        }

        /// <summary>
        /// Called only from Dispose. It asks the processor for the events it still holds and logs
        /// each one, with or without a descriptor.
        /// </summary>
        private void OnShutdown()
        {
            IEnumerable<InstallEventProcessingInfo> eventsToLog = _eventStreamProcessor.OnShutdown();
            // A null result means the processor has nothing to flush.
            if (eventsToLog == null)
            {
                return;
            }

            foreach (InstallEventProcessingInfo eventInfo in eventsToLog)
            {
                // Flushed events get fresh details from only their package and install id. Any
                // deep link, referrer or client state from the original call is not available at
                // this point.
                RecordDetails recordDetails =
                    GetRecordDetails(eventInfo.PackageName, eventInfo.InstallId);
                if (eventInfo.Descriptor.HasValue)
                {
                    _recorderLoggerRef.LogInstantEventWithDescriptor(eventInfo.EventCode,
                        eventInfo.Descriptor.Value, recordDetails);
                }
                else
                {
                    _recorderLoggerRef.LogInstantEvent(eventInfo.EventCode, recordDetails);
                }
            }
        }

        /// <summary>
        /// Wraps the event, asks the stream processor what to emit, and logs each returned event.
        /// All of those events share the record details built for this call, even those that belong
        /// to earlier input.
        /// </summary>
        private void ProcessAndLogInstallEvent(BattlestarEventCode eventCode,
                long? eventSource,
                string packageName, 
                string attemptId,
                RecordDetails recordDetails)
        {
            InstallEventProcessingInfo eventInstallInfo =
                new InstallEventProcessingInfo(eventCode, packageName, eventSource, attemptId);
            
            IEnumerable<InstallEventProcessingInfo> eventsToLog =
                _eventStreamProcessor.ProcessNextEvent(eventInstallInfo);

            // A null from the processor is treated as pass-through, so only the current event is
            // logged.
            if (eventsToLog == null)
            {
                eventsToLog = new List<InstallEventProcessingInfo>();
                ((List<InstallEventProcessingInfo>) eventsToLog).Add(eventInstallInfo);
            }

            foreach (InstallEventProcessingInfo eventInfo in eventsToLog)
            {
                // Events with a descriptor go through the descriptor overload; the others are
                // logged as plain instant events.
                if (eventInfo.Descriptor.HasValue)
                {
                    _recorderLoggerRef.LogInstantEventWithDescriptor(eventInfo.EventCode,
                        eventInfo.Descriptor.Value, recordDetails);
                }
                else
                {
                    _recorderLoggerRef.LogInstantEvent(eventInfo.EventCode, recordDetails);
                }
            }
        }

        /// <summary>
        /// Builds the shared record for a launch attempt that failed before the game started. It
        /// holds the package name, a new random session id, the launch source and client state. No
        /// app install details are included.
        /// </summary>
        private RecordDetails GetPcGameLaunchEarlyFailureRecordDetails(
            string packageName,
            V1.LaunchGameSource launchGameSource,
            ClientStateDetails clientStateDetails)
        {
            RecordDetails recordDetails = new RecordDetails();

            // A name that is null, empty or only whitespace leaves package details unset.
            if (!string.IsNullOrWhiteSpace(packageName))
            {
                recordDetails.PackageDetails = new PackageDetails
                {
                    PackageName = packageName
                };
            }

            // A new GUID is made on each call, so separate launch failures never share a session
            // id.
            recordDetails.GameSessionDetails = new GameSessionDetails
            {
                GameSessionId = Guid.NewGuid().ToString(),
            };

            recordDetails.GameLaunchDetails = new GameLaunchDetails
            {
                LaunchSource = launchGameSource.ToMetricsLaunchGameSource(),
            };

            recordDetails.ClientStateDetails = clientStateDetails;

            return recordDetails;
        }

        /// <summary>
        /// Minimal record for events outside an install attempt: app type, library version,
        /// optional disk space, package name and Dynasty flow. It has no library size, attempt id
        /// or connectivity.
        /// </summary>
        private RecordDetails CreateRecordDetailsWithAppInstallDetails(
            string packageName,
            DynastyGameInstallationFlow? dynastyGameInstallationFlow = null,
            HostDiskSpaceDetails hostDiskSpaceDetails = null)
        {
            RecordDetails recordDetails = new RecordDetails
            {
                AppInstallDetails = new AppInstallDetails
                {
                    AppType = _appType,
                    AppLibraryVersion = _appLibraryVersion,
                },
                HostDiskSpaceDetails = hostDiskSpaceDetails
            };

            // Unlike GetRecordDetails, an empty string is also dropped here, so no package details
            // are written for it.
            if (!string.IsNullOrEmpty(packageName))
            {
                recordDetails.PackageDetails = new PackageDetails
                {
                    PackageName = packageName
                };
            }

            if (dynastyGameInstallationFlow.HasValue)
            {
                var dynastyGameInstallationFlowValue = dynastyGameInstallationFlow.GetValueOrDefault();
                recordDetails.AppInstallDetails.DynastyGameInstallationFlow = dynastyGameInstallationFlowValue;
            }

            return recordDetails;
        }

        #endregion

        #region Factory
        /// <summary>
        /// Holds the four services that are the same for every wrapper. Create takes the
        /// per-wrapper arguments and passes everything to the constructor in its parameter order.
        /// </summary>
        public class Factory : IAppLibraryRecorderWrapper.IFactory
        {
            private readonly IAppLibrarySystemState _systemState;
            private readonly IBugFilingService _bugFilingServiceRef;
            private readonly IEmulatorModule _emulatorModule;
            private readonly IMetricsAttributionModule _metricsAttributionModuleRef;

            public Factory(
                IAppLibrarySystemState systemState,
                IBugFilingService bugFilingServiceRef,
                IEmulatorModule emulatorModule,
                IMetricsAttributionModule metricsAttributionModuleRef)
            {
                _systemState = systemState;
                _bugFilingServiceRef = bugFilingServiceRef;
                _emulatorModule = emulatorModule;
                _metricsAttributionModuleRef = metricsAttributionModuleRef;
            }

            /// <summary>
            /// Each call returns a new wrapper with its own stream processor. Disposing one wrapper
            /// flushes only that wrapper's held events.
            /// </summary>
            public AppLibraryRecorderWrapper Create(
                IUserSettingsController userSettingsController,
                IPhenotypeFlagsController phenotypeFlagsController,
                IRecorderLogger recorderLoggerRef,
                AppType appType,
                MutableProtoObservable<AppLibraryModuleState> observableAppLibraryModuleState,
                int appLibraryVersion,
                IInstallIntentAttributesManager installIntentAttributesManager) =>
                new AppLibraryRecorderWrapper(_systemState, userSettingsController, phenotypeFlagsController,
                    _bugFilingServiceRef, _emulatorModule, _metricsAttributionModuleRef, recorderLoggerRef, appType,
                    observableAppLibraryModuleState, appLibraryVersion, installIntentAttributesManager);
        }
        #endregion
    }
}

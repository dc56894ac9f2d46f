/*
 * Records app library metrics through a mockable interface: installs, install queue status,
 * uninstalls, cancellations, manual and automatic game updates, metadata fetch and cleanup
 * failures, PC game launch failures and library removals. Install-flow methods share a packageName
 * plus attemptId pair, an isDebugInstall flag and a nullable acquisition state. Trailing
 * parameters such as deep link URL, referrer, hypervisor continuation flag and installation flow
 * default to null, so callers can omit them. The nested factory builds the concrete wrapper from
 * user settings, phenotype flags, a recorder logger, an app type, the module state observable, a
 * version number and an install intent attributes manager.
 */
using Google.Hpe.Service.AppLibrary.Metrics.Proto;
using Google.Hpe.Service.KiwiEmulator;
using static Google.Hpe.Service.KiwiEmulator.Stopping.Types;
using Google.Hpe.Service.UserSettings;
using Google.Hpe.Service.V1;
using Google.Play.Games.Observables;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.Phenotype;
using System;
using DynastyGameInstallationFlowProto =
    Google.Hpe.Service.AppLibrary.Metrics.Proto.DynastyGameInstallationFlow;
using Google.Hpe.Service.AppSession;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.AppLibrary.Metrics
{
    // Wrapper interface around recorder_log so we can easily mock during unit tests.
    public interface IAppLibraryRecorderWrapper
    {
        /// <summary>
        /// Opens an install attempt. The later queue-status, success, ignored and failure calls for
        /// the same install also take this attemptId. eventSource records what started the attempt.
        /// </summary>
        void LogInstallAttempt(string packageName, string attemptId, AttemptEventSourceWrapper.Types.AttemptEventSource eventSource, bool isDebugInstall, AppInstallDetails.Types.AcquisitionState? acquisitionState, string deepLinkUrl = null, string referrer = null, bool? forHypervisorContinuation = null, DynastyGameInstallationFlow? dynastyGameInstallationFlow = null);

        /// <summary>
        /// Reports the install's place in the Android install queue, with the same attemptId and
        /// acquisition state as the attempt.
        /// </summary>
        void LogInstallQueueStatus(
            string packageName,
            string attemptId,
            AndroidInstallSession.Types.InstallQueueStatus installQueueStatus,
            bool isDebugInstall,
            AppInstallDetails.Types.AcquisitionState? acquisitionState);

        /// <summary>
        /// PC-game download success has no acquisition state or hypervisor flag, only the deep
        /// link, referrer and installation flow.
        /// </summary>
        void LogInstallPcGameDownloadSuccess(string packageName, string attemptId, bool isDebugInstall, string deepLinkUrl = null,
        string referrer = null, DynastyGameInstallationFlow? dynastyGameInstallationFlow = null);

        /// <summary>
        /// Takes only a package name, so a sideloaded install has no attempt id.
        /// </summary>
        void LogInstallPcGameSideloaded(string packageName);

        void LogInstallSuccess(string packageName, string attemptId, bool isDebugInstall, AppInstallDetails.Types.AcquisitionState? acquisitionState, string deepLinkUrl = null,
            string referrer = null, bool? forHypervisorContinuation = null, DynastyGameInstallationFlow? dynastyGameInstallationFlow = null);

        /// <summary>
        /// Unlike the other install outcomes, this one takes no installation flow.
        /// </summary>
        void LogInstallIgnored(InstallIgnoredReasonWrapper.Types.InstallIgnoredReason ignoredReason, string packageName,
            string attemptId, bool isDebugInstall, AppInstallDetails.Types.AcquisitionState? acquisitionState, string deepLinkUrl = null,
            string referrer = null, bool? forHypervisorContinuation = null);

        void LogInstallFailure(FailureReasonWrapper.Types.FailureReason failureReason, string packageName, string attemptId,
            bool isDebugInstall, AppInstallDetails.Types.AcquisitionState? acquisitionState, string deepLinkUrl = null, string referrer = null,
            bool? forHypervisorContinuation = null, DynastyGameInstallationFlow? dynastyGameInstallationFlow = null);

        /// <summary>
        /// Records the same failure as LogInstallFailure, plus the emulator StoppingReason, its
        /// exit code and the last known HealthStatus, but without an installation flow.
        /// </summary>
        void LogInstallFailureWithStoppingReasonAndExitCode(FailureReasonWrapper.Types.FailureReason failureReason, StoppingReason stoppingReason, int exitCode, HealthStatus lastKnownHealthStatus, string packageName, string attemptId, bool isDebugInstall, AppInstallDetails.Types.AcquisitionState? acquisitionState, string deepLinkUrl = null, string referrer = null,
            bool? forHypervisorContinuation = null);

        /// <summary>
        /// Takes the same arguments as LogInstallFailure, except the installation flow.
        /// </summary>
        void LogInstallRetriableFailure(FailureReasonWrapper.Types.FailureReason failureReason, string packageName, string attemptId,
            bool isDebugInstall, AppInstallDetails.Types.AcquisitionState? acquisitionState, string deepLinkUrl = null, string referrer = null,
            bool? forHypervisorContinuation = null);

        /// <summary>
        /// hostDiskSpaceDetails is optional and defaults to null.
        /// </summary>
        void LogInstallHostSystemStateFailure(HostSystemStateWrapper.Types.HostSystemState state, string packageName, string attemptId,
            bool isDebugInstall, AppInstallDetails.Types.AcquisitionState? acquisitionState,  string deepLinkUrl = null, string referrer = null,
            bool? forHypervisorContinuation = null, HostDiskSpaceDetails hostDiskSpaceDetails = null);

        /// <summary>
        /// Adds the stopping reason, exit code and last health status to a host-state failure, and
        /// drops the disk space details.
        /// </summary>
        void LogInstallHostSystemStateFailureWithStoppingReasonAndExitCode(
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
            bool? forHypervisorContinuation = null);

        void LogUninstallAttempt(string packageName);

        void LogUninstallSuccess(string packageName);

        void LogUninstallIgnored(string packageName);

        void LogUninstallFailure(UninstallFailureReasonWrapper.Types.UninstallFailureReason failureReason, string packageName);

        void LogUninstallPcGameSideunloaded(string packageName);

        /// <summary>
        /// isDebugInstall defaults to false here, while the attempt and success calls require it.
        /// </summary>
        void LogCancelInstallAttemptForPcGame(string packageName, string attemptId, bool isDebugInstall = false);

        /// <summary>
        /// attemptId may be omitted, so a cancel can be logged without a known attempt.
        /// </summary>
        void LogCancelInstallAttemptWithoutDownloadPercentage(string packageName, string attemptId = null, bool isDebugInstall = false);

        /// <summary>
        /// Every argument is required here, including the download percentage.
        /// </summary>
        void LogCancelInstallAttemptWithDownloadPercentage(string packageName, string attemptId, int downloadPercentage, bool isDebugInstall);

        void LogCancelPcInstallSuccess(string packageName, string attemptId, bool isDebugInstall, AppInstallDetails.Types.AcquisitionState? acquisitionState = null,
            DynastyGameInstallationFlow? dynastyGameInstallationFlow = null);
        /// <summary>
        /// Cancel success for Android also records the host system state.
        /// </summary>
        void LogCancelAndroidInstallSuccess(HostSystemStateWrapper.Types.HostSystemState state, string packageName, string attemptId, bool isDebugInstall,
            AppInstallDetails.Types.AcquisitionState? acquisitionState = null);

        void LogCancelInstallFailure(FailureReasonWrapper.Types.FailureReason failureReason, string packageName, string attemptId = null, bool isDebugInstall = false,
            DynastyGameInstallationFlow? dynastyGameInstallationFlow = null);

        /// <summary>
        /// Takes only the package and a CancelIgnoredReason, with no attempt id.
        /// </summary>
        void LogCancelInstallIgnored(string packageName, CancelIgnoredReasonWrapper.Types.CancelIgnoredReason ignoreReason);

        /// <summary>
        /// Manual updates are identified by package name alone, and none of the manual update calls
        /// take an attempt id.
        /// </summary>
        void LogManualGameUpdateAttempt(string packageName);

        void LogManualGameUpdateIgnored(UpdateIgnoredReasonWrapper.Types.UpdateIgnoredReason ignoredReason, string packageName);

        void LogManualGameUpdateSuccess(string packageName);

        void LogManualGameUpdateFailure(FailureReasonWrapper.Types.FailureReason failureReason, string packageName);

        void LogManualGameUpdateRetriableFailure(FailureReasonWrapper.Types.FailureReason failureReason, string packageName);

        void LogManualGameUpdateHostSystemStateFailure(HostSystemStateWrapper.Types.HostSystemState state, string packageName,
            HostDiskSpaceDetails hostDiskSpaceDetails = null);

        /// <summary>
        /// Automatic update calls mirror the manual ones but have no attempt or ignored record.
        /// eventDescriptor defaults to 0.
        /// </summary>
        void LogGameUpdateSuccess(string packageName, long eventDescriptor = 0);

        void LogGameUpdateFailure(FailureReasonWrapper.Types.FailureReason failureReason, string packageName);

        void LogGameUpdateRetriableFailure(FailureReasonWrapper.Types.FailureReason failureReason, string packageName);

        void LogGameUpdateHostSystemStateFailure(HostSystemStateWrapper.Types.HostSystemState systemState, string packageName,
            HostDiskSpaceDetails hostDiskSpaceDetails = null);

        void LogGameMetadataFetchFailure(
            GameMetadataFetchFailureReasonWrapper.Types.GameMetadataFetchFailureReason failureReason,
            string packageName);

        /// <summary>
        /// This is the only call without a package name, so a cleanup failure is logged by its
        /// reason alone.
        /// </summary>
        void LogGameMetadataCleanupFailure(GameMetadataCleanupFailureReasonWrapper.Types.GameMetadataCleanupFailureReason failureReason);

        /// <summary>
        /// Records the failure reason together with the LaunchGameSource of the launch.
        /// </summary>
        void LogPcGameLaunchAttemptFailure(string packageName,
            LaunchPcGameFailureReasonWrapper.Types.LaunchPcGameFailureReason reason, LaunchGameSource launchGameSource);

        void LogInstallPcGameWpkExtractSuccess(string packageName, string attemptId, bool isDebugInstall, DynastyGameInstallationFlow? dynastyGameInstallationFlow = null);

        void LogGameRemovedFromLibrary(string packageName);

        public interface IFactory
        {
            /// <summary>
            /// Returns the concrete AppLibraryRecorderWrapper rather than the interface.
            /// </summary>
            AppLibraryRecorderWrapper Create(
                IUserSettingsController userSettingsController,
                IPhenotypeFlagsController phenotypeFlagsController,
                IRecorderLogger recorderLoggerRef,
                AppInstallDetails.Types.AppType appType,
                MutableProtoObservable<AppLibraryModuleState> observableAppLibraryModuleState,
                int appLibraryVersion,
                IInstallIntentAttributesManager installIntentAttributesManager);
        }
    }
}

using System;
using Google.Hpe.Service.Emulator;
using Google.Hpe.Service.Security.Signals;
using Google.Play.Games.Observables;

namespace Google.Hpe.Service.KiwiEmulator.Pcs
{
    /// <summary>
    /// Defines the Pcs communication layer between the game PC server and the guest VM.
    /// </summary>
    public interface IPcsCommUnit
    {
        /// <summary>
        /// Gets the Pcs Communication state.
        /// </summary>
        IStateObservable<PcsCommState> ObservablePcsCommState { get; }

        /// <summary>
        /// Gets the Pcs Controller.
        /// </summary>
        IPcsCommController PcsCommController { get; }

        /// <summary>
        /// Indicates that the connection has received a user settings request.
        /// </summary>
        event EventHandler<ChangeUserSettingsRequestArgs>? UserSettingsChangeRequested;

        /// <summary>
        /// Indicates that the connection has received a set window mode request.
        /// </summary>
        event EventHandler<SetWindowModeRequestArgs>? WindowModeSetRequested;

        /// <summary>
        /// Indicates that the connection has received an Android Resolution change request.
        /// </summary>
        event EventHandler<ChangeAndroidResolutionRequestArgs>? AndroidResolutionChangeRequested;

        /// <summary>
        /// Indicates that the connection has received a stop process request.
        /// </summary>
        event EventHandler<UserExitGameRequestArgs>? GameExitRequested;

        /// <summary>
        /// Indicates that the connection has received a request from the guest to write game logs.
        /// </summary>
        event EventHandler<GuestLogEventsRequestArgs>? GuestLogEventsRequested;

        /// <summary>
        /// Event indicating that pcs has received a new system health report.
        /// </summary>
        event EventHandler<PcsSystemHealthReportArgs>? PcsSystemHealthReportReceived;

        /// <summary>
        /// Event indicating that pcs has received a new play protect scan result.
        /// </summary>
        event EventHandler<PlayProtectScanResultArgs>? PlayProtectScanResultReceived;

        /// <summary>
        /// Indicates that the connection has received a security signal
        /// </summary>
        event EventHandler<SecuritySignalArgs>? SecuritySignalReceived;

        /// <summary>
        /// Indicates that the connection has received a guest navigation request.
        /// </summary>
        event EventHandler<GuestNavigateRequestArgs>? GuestNavigateRequested;

        /// <summary>
        /// Indicates that the connection has received a reset ad id result.
        /// </summary>
        event EventHandler<ResetAdIdResultArgs>? ResetAdIdResultReceived;

        /// <summary>
        /// Indicates that the process has received a reset purchase auth settings result.
        /// </summary>
        event EventHandler<ResetPurchaseAuthSettingsResultArgs>? ResetPurchaseAuthSettingsResultReceived;

        /// <summary>
        /// Indicates that the process has received a mini bug report result.
        /// </summary>
        event EventHandler<MiniBugReportResultArgs>? MiniBugReportResultReceived;

        /// <summary>
        /// Indicates that the process has received a volume control change request.
        /// </summary>
        event EventHandler<ChangeVolumeControlRequestArgs>? ChangeVolumeControlRequested;

        /// <summary>
        /// Indicates that the process has received a new tombstone state request.
        /// </summary>
        event EventHandler<SetTombstoneProtoStateRequestArgs>? TombstoneProtoStateReceived;

        /// <summary>
        /// Indicates that the connection has received an inapp purchase hint request.
        /// </summary>
        event EventHandler<InAppPurchaseHintRequestArgs>? InAppPurchaseHintRequested;

        /// <summary>
        /// Indicates that the connection has received a request to show a desktop notification.
        /// </summary>
        event EventHandler<AndroidNotificationRequestArgs>? AndroidNotificationRequested;

        /// <summary>
        /// Indicates that the connection has received a result from creating an Android user.
        /// </summary>
        event EventHandler<CreateAndroidUserResultArgs>? CreateAndroidUserResultReceived;

        /// <summary>
        /// Indicates that the connection has received a result from removing an Android user.
        /// </summary>
        event EventHandler<RemoveAndroidUserResultArgs>? RemoveAndroidUserResultReceived;

        /// <summary>
        /// Indicates that the connection has received a result from clearing Android user data.
        /// </summary>
        event EventHandler<ClearAndroidUserResultArgs>? ClearAndroidUserResultReceived;

        /// <summary>
        /// Indicates that the connection has received an Android user state change.
        /// </summary>
        event EventHandler<AndroidUserStateArgs>? AndroidUserStateReceived;

        /// <summary>
        /// Indicates that the process has received an update windows clipboard request.
        /// </summary>
        event EventHandler<UpdateWindowsClipboardRequestArgs>? UpdateWindowsClipboardRequested;

        /// <summary>
        /// Indicates that the process has received a change cursor request.
        /// </summary>
        event EventHandler<ChangeCursorRequestArgs>? ChangeCursorRequested;

        /// <summary>
        /// Indicates that the process has received a guest trace result.
        /// </summary>
        event EventHandler<GuestTraceResultArgs>? GuestTraceResultReceived;

        /// <summary>
        /// Indicates that the process has received a toggle sidebar visibility request.
        /// </summary>
        event EventHandler<ToggleSidebarVisibilityRequestArgs>? ToggleSidebarVisibilityRequested;

        /// <summary>
        /// Indicates that the process has received a guest use kiwi mouse request.
        /// </summary>
        event EventHandler<GuestUseKiwiMouseRequestArgs>? GuestUseKiwiMouseRequested;

        /// <summary>
        /// Indicates that the connection has received a file picker request.
        /// </summary>
        event EventHandler<FilePickerRequestArgs>? FilePickerRequested;

        /// <summary>
        /// Indicates that the connection has received a prepare file for Android request.
        /// </summary>
        event EventHandler<PrepareFileForAndroidRequestArgs>? PrepareFileForAndroidRequested;

        /// <summary>
        /// Indicates that the connection has received a Launch Purchase Request.
        /// </summary>
        event EventHandler<LaunchPurchaseRequestArgs>? LaunchPurchaseRequested;
    }

    /// <summary>
    /// Test-only interface for PCS communication unit testing.
    /// </summary>
    public interface IPcsCommUnitTestInterface
    {
        /// <summary>
        /// Triggers the change cursor request for testing.
        /// </summary>
        void TriggerChangeCursorRequest(global::Google.Hpe.Service.V1.ChangeCursorRequest request);
    }
}

using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Service.BsTrace;
using Google.Hpe.Service.KiwiEmulator.Audio;
using Google.Hpe.Service.KiwiEmulator.FileTransfer;
using Google.Hpe.Service.KiwiEmulator.Pcs;
using Google.Hpe.Service.KiwiEmulator.Vm;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using System;
using System.Linq;
using System.Threading.Tasks;
using AudioSessionState = Google.Hpe.Service.V1.AudioSessionState;

namespace Google.Hpe.Service.KiwiEmulator
{
    /// <summary>
    /// Controls the lifetime of a single emulator instance. StartAsync returns its outcome as an
    /// EmulatorStartResult rather than throwing. StopAsync returns false when the emulator was
    /// already stopped, so calling it twice is harmless and the second call reports that nothing
    /// was done. GetCurrentStoppingTask lets a caller wait until an in-progress stop has finished
    /// before starting again; when no stop is running it hands back a task that has already
    /// completed. The two minimum-memory methods are meant to be used as a pair. Entering defaults
    /// to GuestMode.MinimumMemory, and exiting defaults to GuestMode.RequestedState, which resumes
    /// the emulator instead of stopping its services.
    /// </summary>
    public interface IKiwiEmulatorController
    {
        /// <summary>
        /// Starts the emulator asynchronously with the current configuration.
        /// </summary>
        /// <returns><see cref="System.Threading.Tasks.Task"/> which returns an <see cref="EmulatorStartResult"/> indicates the result of the start operation.</returns>
        Task<EmulatorStartResult> StartAsync();

        /// <summary>
        /// Exits the emulator asynchronously.
        /// </summary>
        /// <param name="stoppingReason">The reason the emulator is stopping.</param>
        /// <param name="exitCode">The exit code to use for metrics logging.</param>
        /// <returns><see cref="System.Threading.Tasks.Task"/> which returns true if the emulator was requested to stop, false if it was already stopped</returns>
        Task<bool> StopAsync(Stopping.Types.StoppingReason stoppingReason, int exitCode = 0);

        /// <summary>
        /// Get a Task that will be completed once any current stop event has finished being processed, or a completed task if
        /// none is currently being processed.
        /// </summary>
        /// <returns><see cref="System.Threading.Tasks.Task"/>which can be awaited to wait until the controller completes stopping, or returns immediately if not currently stopping.</returns>
        Task GetCurrentStoppingTask();

        /// <summary>
        /// Enter minimum memory mode, that doesn't stop services completely but intended to release as much memory as possible.
        /// </summary>
        /// <param name="guestMode"> State of the VM. Defaults to GuestMode.MinimumMemory.</param>
        /// <returns>A task describing whether or not the emulator was able to enter this state.</returns>
        Task EnterMinimumMemoryModeAsync(GuestMode guestMode = GuestMode.MinimumMemory);

        /// <summary>
        /// Exit minimum memory mode.
        /// Use minimumrequired as guestmode specified in SetMemoryGuestModeCommand to do better memory management to age out memory written during boot.
        /// </summary>
        /// <param name="guestMode"> State of the VM. Defaults to GuestMode.RequestedState.</param>
        /// <returns><see cref="System.Threading.Tasks.Task"/> on the success of invoking the command to pick Emulator.exe back up from MinimumMemory.</returns>
        Task ExitMinimumMemoryModeAsync(GuestMode guestMode = GuestMode.RequestedState);
    }

    /// <summary>
    /// Memory policy for the emulator. RequiredEmulatorRamMb is the fixed amount of RAM it needs.
    /// EmulatorRamChunkSizeMb is the step size used to add or remove RAM while the emulator runs; a
    /// null value means dynamic memory management is switched off, which matches the RamChunkSizeMb
    /// setting in the configuration. Anyone who caches the result of GetMemoryRecommendation should
    /// subscribe to MemoryRecommendationChanged, because the recommendation can change while the
    /// emulator is running.
    /// </summary>
    public interface IKiwiEmulatorMemoryPolicy
    {
        /// <summary>
        /// Required amount of memory in MB.
        /// </summary>
        int RequiredEmulatorRamMb { get; }

        /// <summary>
        /// Dynamic allocation and reclamation of memory in chunks with the emulator.
        /// </summary>
        int? EmulatorRamChunkSizeMb { get; }

        /// <summary>
        /// Provides current memory recommendation.
        /// </summary>
        MemoryRecommendation GetMemoryRecommendation();

        /// <summary>
        /// Raised when memory recommendation value has changed
        /// Includes a new recommendation size
        /// </summary>
        event EventHandler<MemoryRecommendationArgs> MemoryRecommendationChanged;

        /// <summary>
        /// Enter a minimum memory mode that doesn't stop
        /// services completely but intended to release as much memory as possible.
        /// </summary>
        void EnterMinimumMemoryMode();

        /// <summary>
        /// Exit out of minimum memory mode.
        /// </summary>
        void ExitMinimumMemoryMode();
    }

    /// <summary>
    /// Defines the module interface and scoped members available for KiwiEmulator service resources.
    /// </summary>
    public interface IKiwiEmulatorModule : IModule<BssStages.EmulatorCompatible>, IScopeHost
    {
        /// <summary>
        /// Controller for controlling KiwiEmulator lifetime.
        /// </summary>
        Scoped<IKiwiEmulatorController> Controller { get; }

        /// <summary>
        /// Controller for KiwiVm specific commands.
        /// </summary>
        IKiwiEmulatorRequestController RequestController { get; }

        /// <summary>
        /// State of emulator.
        /// </summary>
        Play.Games.Observables.IStateObservable<KiwiEmulatorState> ObservableKiwiEmulatorState { get; }

        /// <summary>
        /// DynamicMemoryManagementEnabled state hackroute
        /// </summary>
        bool DynamicMemoryManagementEnabled { get; }

        /// <summary>
        /// Cleans up userdata.
        /// </summary>
        Task CleanUpUserDataAsync();

        /// <summary>
        /// Cleans up userdata.
        /// </summary>
        /// <param name="accessTokenProvider"> Access to access token provider.</param>
        Task CleanUpUserDataAsync(IAccessTokenProvider accessTokenProvider);

        /// <summary>
        /// Requests to use the client prerecorded foregrounding permission response.
        /// </summary>
        Task RequestForegroundingPermissionAsync();

        /// <summary>
        /// Gets disk details about the guest.
        /// </summary>
        /// <returns> The guest disk metrics.</returns>
        Google.Play.Games.Metrics.GuestDiskDetails GetGuestDiskDetails();

        /// <summary>
        /// Gets the the last secure env state.
        /// </summary>
        /// <returns>The last secure env state.</returns>
        SecureEnvState GetLastSecureEnvState();

        /// <summary>
        /// Gets the userdata folder details and size in GB.
        /// </summary>
        /// <returns>Userdata preparation metrics object for uploading.</returns>
        Google.Play.Games.Metrics.UserdataPreparationDetails GetUserDataPreparationDetails();

        /// <summary>
        /// Telemetry records the app launch result.
        /// </summary>
        /// <param name="success">Whether the app launch was successful.</param>
        void RecordAppLaunchResult(bool success);

        /// <summary>
        /// Event raised when Exiting the game using exit button.
        /// </summary>
        event EventHandler<UserExitGameRequestArgs> GameExitFromPcsRequested;

        /// <summary>
        /// Event raised when Exiting the guest requested from kvm.
        /// </summary>
        event EventHandler<UserExitGameFromVmRequestArgs> GameExitFromVmRequested;

        /// <summary>
        /// Event raised when guest events are requested.
        /// </summary>
        event EventHandler<Pcs.GuestLogEventsRequestArgs> GuestLogEventsRequested;

        /// <summary>
        /// Event raised when security signal is sent from kiwivm without response.
        /// </summary>
        event EventHandler<Security.Signals.SecurityTriggerArgs> SecurityTriggerReceived;

        /// <summary>
        /// Event raised when security signal is sent from kiwivm without response.
        /// </summary>
        event EventHandler<Security.Signals.SecuritySignalArgs> SecuritySignalReceived;

        /// <summary>
        /// Event raised when request to adId is sent from kiwivm.
        /// </summary>
        event EventHandler<ResetAdIdResultArgs> ResetAdIdResultReceived;

        /// <summary>
        /// Event raised when KV sends a request to navigate to the Play Store details page.
        /// </summary>
        event EventHandler<Emulator.PlayStoreDetailsNavigationArgs> PlayStoreDetailsNavigationRequested;

        /// <summary>
        /// Event raised when request to reset purchase authenticate settings is sent from kiwivm.
        /// </summary>
        event EventHandler<ResetPurchaseAuthSettingsResultArgs> ResetPurchaseAuthSettingsResultReceived;

        /// <summary>
        /// Event raised when MiniBug report response is received from KVSS
        /// </summary>
        event EventHandler<MiniBugReportResultArgs> MiniBugReportResultReceived;

        /// <summary>
        /// Event raised when the Android environment requests a resolution change (e.g. from Build.Configuration.SCREEN_LAYOUT).
        /// </summary>
        event EventHandler<Play.Games.Service.Emulator.API.SetAndroidResolutionArgs> AndroidResolutionChangeRequested;

        /// <summary>
        /// Event raised when the Play Protect Scan is responded by KVSS
        /// </summary>
        event EventHandler<Service.Emulator.PlayProtectScanResultArgs> PlayProtectScanResultReceived;

        /// <summary>
        /// Event raised when Boot completes and validation of device connects to guest happen.
        /// </summary>
        event EventHandler<string> BootErrorLogsReceived;

        /// <summary>
        /// Event raised when a new Android volume setting is received from the guest.
        /// </summary>
        event EventHandler<Play.Games.Service.Emulator.API.ChangeVolumeSettingArgs> VolumeSettingChangeRequested;

        /// <summary>
        /// Event raised when tombstone proto state is received.
        /// </summary>
        event EventHandler<TombstoneProtoStateArgs> TombstoneProtoStateReceived;

        /// <summary>
        /// Event raised when guest In App Purchase service is bound or unbound.
        /// </summary>
        event EventHandler<InAppPurchaseHintRequestArgs> InAppPurchaseHintRequested;

        /// <summary>
        /// Event raised when guest Android Notification Service is requesting a change.
        /// </summary>
        event EventHandler<AndroidNotificationRequestArgs> AndroidNotificationRequested;

        /// <summary>
        /// Event raised when KVSS responds back with the response of creating android user.
        /// </summary>
        event EventHandler<CreateAndroidUserResultArgs> CreateAndroidUserResultReceived;

        /// <summary>
        /// Event raised when KVSS responds back with the response of removing android user.
        /// </summary>
        event EventHandler<RemoveAndroidUserResultArgs> RemoveAndroidUserResultReceived;

        /// <summary>
        /// Event raised when KVSS responds back with the response of clearing android user.
        /// </summary>
        event EventHandler<ClearAndroidUserResultArgs> ClearAndroidUserResultReceived;

        /// <summary>
        /// Event raised when KVSS responds back with the response of adding guest display for multi-window support.
        /// </summary>
        event EventHandler<AddGuestDisplayResponseArgs> AddGuestDisplayResponseReceived;

        /// <summary>
        /// Event raised when the emulator has started.
        /// </summary>
        event EventHandler<EmulatorStartedArgs> EmulatorStarted;

        /// <summary>
        /// Event raised when the emulator has exited.
        /// </summary>
        event EventHandler<EmulatorExitArgs> EmulatorExited;

        /// <summary>
        /// Event raised when Kiwi Vm request windows clipboard to sync with guest clipboard.
        /// </summary>
        event EventHandler<Pcs.UpdateWindowsClipboardRequestArgs> UpdateWindowsClipboardRequested;

        /// <summary>
        /// Event raised when KiwiVm informs the current host display state.
        /// </summary>
        event EventHandler<KiwiVmDisplayStateReceivedArgs> KiwiVmDisplayStateReceived;

        /// <summary>
        /// Event raised to set Window Mode to Fullscreen or Windowed.
        /// </summary>
        event EventHandler<Pcs.SetWindowModeRequestArgs> WindowModeSetRequested;

        /// <summary>
        /// Event raised when guest trace response is received.
        /// </summary>
        event EventHandler<Pcs.GuestTraceResultArgs> GuestTraceReceived;

        /// <summary>
        /// Raised when a sidebar user action is to be processed per guest's request
        /// </summary>
        event EventHandler<Play.Games.Service.Emulator.API.ProcessSidebarUserActionArgs> ProcessSidebarUserActionRequested;

        /// <summary>
        /// Raised the Game wants to toggle visibility of sidebar
        /// </summary>
        event EventHandler<Pcs.ToggleSidebarVisibilityRequestArgs> ToggleSidebarVisibilityRequested;

        /// <summary>
        /// Event raised when Kiwi Vm request for LIBs to toggle Kiwi Mouse.
        /// </summary>
        event EventHandler<Play.Games.Service.Emulator.API.UseKiwiMouseArgs> GuestUseKiwiMouseRequested;

        /// <summary>
        /// Event raised when a tombstone is received.
        /// </summary>
        event EventHandler<KiwiTombstoned.TombstoneReceivedEventArgs> TombstoneReceived;

        /// <summary>
        /// Event raised when Kiwi Vm's System Health Report is received.
        /// </summary>
        event EventHandler<Vm.KiwiVmSystemHealthReportArgs> KiwiVmSystemHealthReportReceived;

        /// <summary>
        /// This is raised when a file picker request is received from the guest.
        /// </summary>
        event EventHandler<Pcs.FilePickerRequestArgs> FilePickerRequestArgsReceived;

        /// <summary>
        /// This is raised when a file transfer packet is ready to be processed (ex: Guest requested video from host)
        /// </summary>
        event EventHandler<FileTransfer.FileTransferPacketArgs> FileTransferPacketReceived;

        /// <summary>
        /// Event triggered when guest requests a file
        /// </summary>
        event EventHandler<PrepareFileForAndroidRequestArgs> PrepareFileForAndroidRequestArgsReceived;

        /// <summary>
        /// Event triggered when guest notified host of a purchase event
        /// </summary>
        event EventHandler<LaunchPurchaseRequestArgs> LaunchPurchaseRequested;
    }

    /// <summary>
    /// Defines test interface for KiwiEmulatorModule.
    /// </summary>
    public interface IKiwiEmulatorModuleTestInterface : IKiwiEmulatorModule, IKiwiEmulatorRequestController
    {
        /// <summary>
        /// Gets direct uncoordinated mutable observable for KiwiEmulatorState.
        /// </summary>
        Play.Games.Observables.MutableProtoObservable<KiwiEmulatorState> KiwiEmulatorState { get; }

        /// <summary>
        /// Gets the number of consecutive PCS System reports missing.
        /// </summary>
        int NumConsecutiveMissingPcsSystemHealthReports { get; }

        /// <summary>
        /// Gets the number of consecutive Kiwi Vm system reports  missing.
        /// </summary>
        int NumConsecutiveMissingKiwiVmSystemHealthReports { get; }

        /// <summary>
        /// Future returned by AcquireHandlerAsync.
        /// </summary>
        Task DeviceIdTimeoutTask { get; }

        /// <summary>
        /// Future returned by AcquireHandlerAsync.
        /// </summary>
        Task KiwiVmHwndTimeoutForTestingTask { get; }

        /// <summary>
        /// Timeout after which the KiwiVm_HWNDReceived event is considered failure.
        /// </summary>
        TimeSpan KiwiVmHwndTimeout { get; set; }

        /// <summary>
        /// Future returned by AcquireHandlerAsync.
        /// </summary>
        Task RequiredPackagesTimeoutTask { get; }

        /// <summary>
        /// Timeout after which the RequiredPackages event is considered failure.
        /// </summary>
        TimeSpan RequiredPackagesTimeout { get; set; }

        /// <summary>
        /// Timeout after which the PerDisplayVsync  event is considered failure.
        /// </summary>
        TimeSpan KiwiVmModuleFailureTimeout { get; set; }

        /// <summary>
        /// Timeout after which the ChangeCursor event is considered failure.
        /// </summary>
        TimeSpan KiwiVmChangeCursorTimeout { get; set; }

        /// <summary>
        /// Timeout after which the BootMonitorFlush event is considered failure.
        /// </summary>
        TimeSpan BootMonitorFlushTimeout { get; set; }

        /// <summary>
        /// Timeout after which the AndroidOpenWindow event is considered failure.
        /// </summary>
        TimeSpan WindowOpenTimeout { get; set; }

        /// <summary>
        /// Gets the suspend/resume task.
        /// </summary>
        Task SuspendResumeTask { get; }

        /// <summary>
        /// Timeout after which to conclude DoIf check has passed.
        /// </summary>
        Task DoIfNoEmulatorExitImminentTask { get; }

        /// <summary>
        /// Timeout after which we upload the timed out crash report
        /// </summary>
        Task UploadCrashReportAsyncTask { get; }

        /// <summary>
        /// Timeout after which SetKeyboadLayoutTask event is called
        /// </summary>
        Task SetKeyboardLayoutTask { get; }

        /// <summary>
        /// Timeout after which MarkEmulatorUnhealthyFromConnectivityMismatchTask event is called
        /// </summary>
        Task MarkEmulatorUnhealthyFromConnectivityMismatchTask { get; }

        /// <summary>
        /// Timeout after which the NavigationReqForGuestRequestTask event is called
        /// </summary>
        Task ProcessGuestNavigateRequestTask { get; }

        /// <summary>
        /// Gets or sets the time to wait after an observed connectivity state mismatch (from screencap observability or
        /// gateway) until we mark the emulator as unhealthy and stop it. This sends a crash report when we detect the
        /// timeout.  This provides extra wait time after connectivity mismatches to reduce the number of unnecessary
        /// crash reports when emulators are stopping.
        /// </summary>
        TimeSpan ConnectivityMismatchCrashReportToUnhealthyDelay { get; set; }

        /// <summary>
        /// AudioControlUnit instance for the task.
        /// </summary>
        IAudioControlUnit AudioControlUnit { get; }

        /// <summary>
        /// PcsCommUnit instance for the task.
        /// </summary>
        IPcsCommUnitTestInterface PcsCommUnit { get; }

        /// <summary>
        /// Kiwi VM Comm unit instance for the task.
        /// </summary>
        IKiwiVmCommUnitTestInterface KiwiVmCommUnit { get; }

        /// <summary>
        /// Returns true if the emulator resumed from VM snapshot.
        /// </summary>
        bool StartedFromSnapshot { get; }

        /// <summary>
        /// Waits for the recorder auth token synchronization to complete.
        /// </summary>
        /// <returns> A task that completes when the recorder is initialized with the new auth token.</returns>
        Task WaitForRecorderAuthTokenSynchronizationAsync();

        /// <summary>
        /// Waits for the observables to idle.
        /// Note: this can hang if the emulator crashes early in the startup process.
        /// </summary>
        Task WaitUntilAllObservablesIdleAsync();
    }

    /// <summary>
    /// Defines command interface for Emulator.
    /// </summary>
    public interface IKiwiEmulatorRequestController
    {
        /// <summary>
        /// Launch request for Game.
        /// </summary>
        /// <param name="request"> Contains information about the launch action.</param>
        Task<bool> LaunchAsync(LaunchGamePcsRequest request);

        /// <summary>
        /// Launch request the request to exit the game noramlly.
        /// </summary>
        /// <param name="request"> Contains information about the exit action.</param>
        Task<bool> ExitGameAsync(ExitGameRequest request);

        /// <summary>
        /// Install a guest application/game.
        /// </summary>
        /// <param name="request"> This request contains details about game installation request.</param>
        Task<bool> InstallAsync(InstallGameRequest request);

        /// <summary>
        /// Cancels an installation of a guest application/game.
        /// </summary>
        /// <param name="request"> This request contains details about game install cancellation request.</param>
        Task<bool> CancelInstallAsync(CancelInstallRequest request);

        /// <summary>
        /// Uninstall a guest application/game.
        /// </summary>
        /// <param name="request"> This request contains details about game installation request.</param>
        Task<bool> UninstallAsync(UninstallGameRequest request);

        /// <summary>
        /// Add GAIA account to the guest.
        /// </summary>
        /// <param name="request"> This request contains details for add guest account request</param>
        Task<bool> AddAccountAsync(AddAccountRequest request);

        /// <summary>
        /// Remove GAIA account on the guest.
        /// </summary>
        /// <param name="request"> This request contains details for remove guest account request</param>
        Task<bool> RemoveAccountAsync(RemoveAccountRequest request);

        /// <summary>
        /// Send guest logs state to Pcs module.
        /// </summary>
        /// <param name="guestEventsState"> This request contains the guest events state. </param>
        Task<bool> SendGuestEventsStateAsync(GuestEventsState guestEventsState);

        /// <summary>
        /// Send set memory size request to the guest.
        /// </summary>
        /// <param name="request"> This request contains details for set vm memory size call.</param>
        Task<bool> SetMemorySizeAsync(SetVmMemorySizeRequest request);

        /// <summary>
        /// Send set guest mode request to the guest.
        /// </summary>
        /// <param name="request"> This request contains details for set guest mode size call.</param>
        Task<bool> SetGuestModeAsync(SetGuestModeRequest request);

        /// <summary>
        /// Send hide window request to the driver.
        /// </summary>
        /// <param name="request"> This request contains details to hide window request.</param>
        Task<bool> HideWindowAsync(HideWindowRequest request);

        /// <summary>
        /// Send show window request to the driver.
        /// </summary>
        /// <param name="request"> This request contains details to show window request.</param>
        Task<bool> ShowWindowAsync(ShowWindowRequest request);

        /// <summary>
        /// Send add guest display request to the driver.
        /// </summary>
        /// <param name="request"> This request contains details of guest display to be added.</param>
        Task<bool> AddGuestDisplayAsync(AddGuestDisplayRequest request);

        /// <summary>
        /// Send remove guest display request to the driver.
        /// </summary>
        /// <param name="request"> This request contains details of guest display to be removed.</param>
        Task<bool> RemoveGuestDisplayAsync(RemoveGuestDisplayRequest request);

        /// <summary>
        /// Attempt to set the android display hwnd.
        /// </summary>
        /// <param name="request"> mapping host window hanlde to display id.</param>
        Task<bool> MapHwndToDisplayIdAsync(MapHwndToDisplayIdRequest request);

        /// <summary>
        /// Sends a SecurityChallenge message to the KiwiVM.
        /// </summary>
        /// <param name="challenge">The challenge to be sent.</param>
        Task<bool> SendSecurityChallengeToKiwiVmAsync(SecurityChallenge challenge);

        /// <summary>
        /// Sends a SecurityChallenge message to Android.
        /// </summary>
        /// <param name="challenge">The challenge to be sent.</param>
        Task<bool> SendSecurityChallengeToAndroidAsync(SecurityChallenge challenge);

        /// <summary>
        /// Send set android display hwnd request to the driver.
        /// </summary>
        /// <param name="request"> mapping guest display id to NTFS window hanlde representing the top level android host display .</param>
        Task<bool> SetAndroidDisplayAsync(SetAndroidDisplayRequest request);

        /// <summary>
        /// Sets the mouse input mode.
        /// </summary>
        /// <param name="request">The mouse input mode.</param>
        /// <returns>Returns false if mouse input mode cannot be sent</returns>
        Task<bool> SetMouseInputModeAsync(SetMouseInputModeRequest request);

        /// <summary>
        /// Update user's rotated AdId.
        /// </summary>
        /// <param name="request">The reset AdId request.</param>
        /// <returns>Returns false if reset AdId can not be requested.</returns>
        Task<bool> ResetAdIdAsync(ResetAdIdRequest request);

        /// <summary>
        /// Send purchase authenticate settings reset request to KVSS.
        /// </summary>
        /// <param name="request">The purchase authenticate settings reset request.</param>
        /// <returns>Returns false if the request cannot be sent.</returns>
        Task<bool> ResetPurchaseAuthSettingsAsync(ResetPurchaseAuthSettingsRequest request);

        /// <summary>
        /// Sets the audio state.
        /// </summary>
        /// <param name="request">the audio state request</param>
        /// <returns>Returns false if unable to send audio state request.</returns>
        Task<bool> SetAudioStateRequestAsync(SetAudioStateRequest request);

        /// <summary>
        /// Sets the overlay state.
        /// </summary>
        /// <param name="request">the overlay state request</param>
        /// <returns>Returns false if unable to send overlay state request.</returns>
        Task<bool> SetOverlayStateRequestAsync(SetOverlayStateRequest request);

        /// <summary>
        /// Sends the signal to suspend emulator.
        /// </summary>
        /// <param name="request">the suspend emulator request</param>
        /// <returns>Returns false if unable to send suspend emulator signal.</returns>
        Task<bool> SuspendVmAsync(SuspendVmRequest request);

        /// <summary>
        /// Sends the signal invariants to the emualtor.
        /// </summary>
        /// <param name="request">the session Invariants request with game details/configuration</param>
        /// <returns>Returns false if unable to send the request.</returns>
        Task<bool> SendSessionInvariantsAsync(SessionInvariantsRequest request);

        /// <summary>
        /// Sends the Global State Information to the emulator.
        /// </summary>
        /// <param name="request">the global state request with System Language and Region details.</param>
        /// <returns>Returns false if unable to send the request.</returns>
        Task<bool> SendGlobalStateAsync(GlobalStateRequest request);

        /// <summary>
        /// Sends the signal to resume the vm.
        /// </summary>
        /// <param name="request">the resume vm request.</param>
        /// <returns>Returns false if unable to send resume vm  signal.</returns>
        Task<bool> ResumeVmAsync(ResumeVmRequest request);

        /// <summary>
        /// Sends new auth token to kiwi recorder.
        /// </summary>
        /// <param name="request">the set auth token request.</param>
        Task<bool> SetAuthTokenAsync(SetAuthTokenRequest request);

        /// <summary>
        /// Sends prerecorded foregrounding permission to KVSS
        /// </summary>
        /// <param name="request">the foregrounding permission request.</param>
        Task<bool> ForegroundingPermissionAsync(ForegroundingPermissionRequest request);

        /// <summary>
        /// Uploads a crash report when we detect a crash or hang in the emulator process to Metricsdaq.
        /// NOTE: This method never throws, although it may return faulted tasks.
        /// </summary>
        /// <param name="request">The crash report request with correlation id and the corresponding reason for report.</param>
        Task UploadCrashReportAsync(CrashReportRequest request);

        /// <summary>
        /// Collect MiniBugReport of guest apps.
        /// </summary>
        /// <param name="request">The minibug report request with correlation id .</param>
        Task<bool> CollectMiniBugReportAsync(CollectMiniBugReportRequest request);

        /// <summary>
        /// Cancel MiniBugReport Collection of guest apps.
        /// </summary>
        /// <param name="request">The cancel minibug report request with correlation id .</param>
        Task<bool> CancelMiniBugReportCollectionAsync(CancelMiniBugReportCollectionRequest request);

        /// <summary>
        /// Triggers guest memory management command 'compact_guest_processes_memory' to Kiwi VM Service
        /// </summary>
        /// <param name="request">Empty request object to trigger the command.</param>
        Task<bool> CompactGuestProcessesMemoryAsync(CompactGuestProcessesMemoryRequest request);

        /// <summary>
        /// Trigger Run Play Protect scan request from Host to KVSS
        /// </summary>
        Task<bool> SendPlayProtectScanRequestAsync();

        /// <summary>
        /// Send the Android notification response to the driver.
        /// </summary>
        /// <param name="action">The notification action to perform.</param>
        Task<bool> PerformGameNotificationActionAsync(AndroidNotificationAction action);

        /// <summary>
        /// Send CreateAndroidUserRequest to KVSS to create GPM user.
        /// </summary>
        /// <param name="request">Request created by host service to create GPM user.</param>
        Task<bool> CreateAndroidUserAsync(CreateAndroidUserRequest request);

        /// <summary>
        /// Send RemoveAndroidUserRequest to KVSS to remove GPM user.
        /// </summary>
        /// <param name="request">Request created by host service to remove GPM user.</param>
        Task<bool> RemoveAndroidUserAsync(RemoveAndroidUserRequest request);

        /// <summary>
        /// Send ClearAndroidUserRequest to KVSS to clear GPM user account.
        /// </summary>
        /// <param name="request">Request created by host service to clear GPM user account.</param>
        Task<bool> ClearAndroidUserAsync(ClearAndroidUserRequest request);

        /// <summary>
        /// Send new clipboard content to KVSS to update Android guest.
        /// </summary>
        /// <param name="request">Request created by host service to update Android guest with new clipboard content.</param>
        Task<bool> UpdateAndroidClipboardAsync(UpdateAndroidClipboardRequest request);

        /// <summary>
        /// Sends kiwi trace command to vmm.
        /// </summary>
        /// <param name="request">the guest trace request</param>
        /// <returns>Returns false if unable to send guest trace request.</returns>
        Task<bool> SendGuestTraceRequestAsync(GuestTraceRequest request);

        /// <summary>
        /// Send WindowSettingsState message to driver.
        /// </summary>
        /// <param name="state">the window state changes with necesssary metadata.</param>
        Task<bool> SendWindowSettingsAsync(WindowSettingsState state);

        /// <summary>
        /// Send changecursor request to PCS service.
        /// </summary>
        /// <param name="request">the change cursor request.</param>
        Task<bool> ChangeCursorRequestPcsAsync(ChangeCursorRequest request);

        /// <summary>
        /// Send changecursor request to KiwiVm service.
        /// </summary>
        /// <param name="request">the change cursor request.</param>
        Task<bool> ChangeCursorRequestKiwiVmAsync(ChangeCursorRequest request);

        /// <summary>
        /// Gets the AudioController whose <see cref="Scope{T}.Resource"/>
        /// properties indicate whether or not the controller is valid and can be
        /// used for audio adjustment. Audio adjustment requires a valid host
        /// environment.
        /// </summary>
        /// <remarks>
        /// This method might return a <b>valid</b> AudioController if the host is
        /// unified, while returning an invalid one if the host is not unified
        /// ("PRISM").
        /// </remarks>
        /// <param name="onlyCard0">If true only Card 0 will be used, since that
        /// is the only card that supports audio synchronization.</param>
        /// <returns>valid AudioController when the host supports audio
        /// adjustment (e.g. unified host environment) or invalid AudioController
        /// when the host does not support audio adjustment</returns>
        Scoped<IAudioControlController> GetAvailableAudioController(
            bool onlyCard0 = false);

        /// <summary>
        /// Sends a request to set the per display vsync period.
        /// </summary>
        /// <param name="request">request to set Per display vsync period of the guest.</param>
        Task<bool> SetGuestVsyncAsync(SetGuestVsyncRequest request);

        /// <summary>
        /// Send show Overlay subpage request to the driver.
        /// </summary>
        /// <param name="request">This request contains the overlay subpage to display.</param>
        Task<bool> ShowOverlaySubpageAsync(ShowOverlaySubpageRequest request);

        /// <summary>
        /// Send UpdateSidebarStateRequest message to driver.
        /// </summary>
        /// <param name="request">the sidebar state</param>
        Task<bool> UpdateSidebarStateAsync(UpdateSidebarStateRequest request);

        /// <summary>
        /// Send kiwi vm system health check request message to Kiwi VM Service
        /// </summary>
        /// <param name="request"> kiwivm system health request</param>
        Task<bool> SendKiwiVmSystemHealthRequestAsync(KiwiVmSystemHealthRequest request);

        /// <summary>
        /// Send sharpening filter enabled for this session message to driver.
        /// </summary>
        /// <param name="request">the sharpening filter request with enabled bool</param>
        Task<bool> EnableSharpeningFilterAsync(SharpeningFilterRequest request);

        /// <summary>
        /// A message to the emulator update the Developer Mode, without requiring a restart
        /// <param name="request">the developer mode request with the developer mode state</param>
        /// </summary>
        Task<bool> UpdateDeveloperModeAsync(UpdateDeveloperModeRequest request);

        /// <summary>
        /// A message on the developer file has been picked
        /// <param name="response">the developer file picked message and the file URI</param>
        /// </summary>
        Task<bool> SendFilePickerResponseAsync(FilePickerResponse response);

        /// <summary>
        /// Send file transfer packet over the Local Bridge Driver
        /// <param name="packet">The packet to send over</param>
        /// </summary>
        Task SendFileTransferPacketAsync(Google.Hpe.Shared.V1.FileTransferPacket packet, System.Threading.CancellationToken token);

        /// <summary>
        /// Send response about the file that was prepared
        /// <param name="response">the response message that is sent to Guest informing whether the file was prepared.</param>
        /// </summary>
        Task<bool> SendPrepareFileForAndroidResponseAsync(PrepareFileForAndroidResponse response);

        /// <summary>
        /// Notify guest on a purchase in host client.
        /// <param name="request">the request message that contains the purchase information for guest to process.</param>
        /// </summary>
        Task<bool> ProcessPurchaseCompletionAsync(ProcessPurchaseCompletionRequest request);
    }

    /// <summary>
    /// Manages VM snapshots so that an app launch can resume the emulator instead of cold booting
    /// it. TakeSnapshotAndExitEmulatorAsync causes the next emulator exit to be deliberate, so
    /// emulator exits should be routed through HandleEmulatorExit to keep that exit from being
    /// handled as an ordinary shutdown. ConsumeSnapshotIfAvailableAsync returns null when a cold
    /// boot is needed. Its emulatorArgs must be the same cold-start arguments, because the resume
    /// has to keep them. Call RecordAppLaunchResult only after startup has completed; a successful
    /// launch is what keeps the snapshot valid. HasSufficientFreeDiskSpace returns true only when
    /// free space would remain above zero after the snapshot is taken.
    /// </summary>
    public interface IKiwiEmulatorSnapshotController : IDisposable
    {
        /// <summary>
        /// Take a snapshot of the current VM state and exit the emulator. When taking the snapshot we enter away mode
        /// and wait for the next emulator exit.
        /// </summary>
        Task<bool> TakeSnapshotAndExitEmulatorAsync();

        /// <summary>
        /// Handle an emulator exit when using a VM snapshot. This wraps the typical shutdown event with handling for
        /// intentional exits that will lead to resume from snapshot on app launch.
        /// </summary>
        void HandleEmulatorExit(Google.Play.Games.Metrics.EmulatorExitMethod exitMethod, int exitCode);

        /// <summary>
        /// Consumes a VM snapshot if it is available.
        /// </summary>
        /// <param name="emulatorArgs">Base emulator args used for cold-start that need to be preserved by the VM resume.</param>
        /// <param name="isNexus">Indicates that the emulator is nexus.</param>
        /// <returns>The consumed snapshot path of it exists or null if BS should cold boot.</returns>
        Task<string> ConsumeSnapshotIfAvailableAsync(string emulatorArgs, bool isNexus);

        /// <summary>
        /// Gets a value indicating whether snapshotting is enabled or not.
        /// </summary>
        bool IsSnapshottingEnabled(bool isNexus);

        /// <summary>
        /// Notifies the snapshot controller of the launch result to use when determining if the snapshot is valid.
        /// Must be called after emulator startup has completed.  A successful app launch indicates that the snapshot
        /// is not bad and will allow it to remain valid.
        /// </summary>
        /// <param name="success">Indicates whether the app launch was successful or not.</param>
        void RecordAppLaunchResult(bool success);

        /// <summary>
        /// Whether or not there is sufficient free disk space to take a snapshot.
        /// </summary>
        /// <returns>True iff there is positive free space left in the snapshot directory after taking a snapshot.</returns>
        bool HasSufficientFreeDiskSpace();
    }

    /// <summary>
    /// Test hooks for the snapshot controller. WaitUntilIdleAsync blocks until the first display is
    /// ready to accept transitions. HandleEmulatorStarted lets a test inject an emulator-started
    /// event directly.
    /// </summary>
    internal interface IKiwiEmulatorSnapshotControllerTestInterface : IKiwiEmulatorSnapshotController
    {
        /// <summary>
        /// Async method to hold until first display is in ready state and ready to take transitions.
        /// </summary>
        Task WaitUntilIdleAsync();

        /// <summary>
        /// Send a new emulator started event to the snapshot controller.
        /// </summary>
        void HandleEmulatorStarted(object sender, EmulatorStartedArgs args);
    }

    /// <summary>
    /// Defines the module interface and scoped members available for emulator services.
    /// </summary>
    public interface IKiwiEmulatorScopedController
    {
        /// <summary>
        /// Gets whether adb is enabled or not.
        /// </summary>
        bool AdbEnabled { get; }

        /// <summary>
        /// Gets the connected adb socket port if adb is enabled or -1 if adb is disabled.
        /// </summary>
        int AdbProxyPort { get; }

        /// <summary>
        /// Connects to the emulator AdbServer asynchronously.
        /// </summary>
        void AdbConnect();

        /// <summary>
        /// Disconnects from the emulator AdbServer and closes the component.
        /// </summary>
        void AdbDisconnect();

        /// <summary>
        /// Connects to BsTrace server over tcp/IP after receiving the ip address and Port.
        /// </summary>
        Task BsTraceConnectAsync();

        /// <summary>
        /// Gets the received bsTrace connection settings.
        /// </summary>
        /// <returns><see cref="System.Threading.Tasks.Task"/> which returns an <see cref="Nullable{BsTraceConfiguration}"/> indicates the result of the BsTrace connection setting that will be used for official logs.</returns>
        Task<BsTraceConfiguration?> GetBsTraceConfigurationAsync();

        /// <summary>
        /// Connects to SecureEnv and disconnect once it receives SecureEnvConnectionStatus.Connected.
        /// </summary>
        Task SecureEnvConnectAsync(bool enableSecureEnvKey, byte[] key);

        /// <summary>
        /// Gets the disk usage monitor.
        /// </summary>
        /// <param name="type">Disk type</param>
        /// <param name="path">Granular guest usage type.</param>
        /// <returns><see cref="System.Threading.Tasks.Task"/> which returns an <see cref="Service.SystemUtilization.ISystemUsageMonitor"/> indicates the result of the disk usage monitor.</returns>
        Task<Service.SystemUtilization.ISystemUsageMonitor> GetDiskUsageMonitorAsync(
            Google.Play.Games.Metrics.DiskArtifactType type, string path);
    }

    /// <summary>
    /// Performance values that feed into the emulator configuration. GetRefreshRate takes the
    /// refresh rate configured in the deployment XML. By default an override may replace it; pass
    /// ignoreOverride as true to get the configured rate without any override applied.
    /// </summary>
    public interface IPerformanceSettingsAdapter
    {
        /// <summary>
        /// Gets the count of guest virtual Cpu processors.
        /// </summary>
        int CpuCount { get; }

        /// <summary>
        /// Gets a XML blob that contains KiwiVM device properties.
        /// </summary>
        string GuestParameters { get; }

        /// <summary>
        /// Returns the refresh display rate to use. This rate may never be configured it it is disabled.
        /// </summary>
        /// <param name="configuredRefreshRate"> Refresh rate configured in  emulator deploymentxml.</param>
        /// <param name="ignoreOverride">Ignore any override of the configured refresh rate.</param>
        /// <returns>RefreshRate to use.</returns>
        uint GetRefreshRate(uint configuredRefreshRate, bool ignoreOverride = false);

        /// <summary>
        /// Gets the audio hal buffer block count.
        /// </summary>
        int AudioHalBlockCount { get; }

        /// <summary>
        /// gets the guest specified maxMemory
        /// </summary>
        int Maxmemory { get; }
    }
}

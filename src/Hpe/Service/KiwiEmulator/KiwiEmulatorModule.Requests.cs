using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.BsTrace;
using Google.Hpe.Service.KiwiEmulator.Audio;
using Google.Hpe.Service.KiwiEmulator.FileTransfer;
using Google.Hpe.Service.KiwiEmulator.KiwiTombstoned;
using Google.Hpe.Service.KiwiEmulator.Pcs;
using Google.Hpe.Service.KiwiEmulator.Utils;
using Google.Hpe.Service.KiwiEmulator.Vm;
using Google.Hpe.Service.KiwiEmulator.Window;
using Google.Hpe.Service.SecureEnv;
using Google.Hpe.Service.SystemUtilization;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Games.Service.Ipc;

namespace Google.Hpe.Service.KiwiEmulator
{
    /// <summary>
    /// The module's traffic with the running emulator. Each request goes out on one of the emulator's two
    /// channels: the Kiwi VM service (<see cref="SendVmAsync{TRequest, TResponse}"/>: windows, displays, input,
    /// audio, overlay, VM memory and lifetime, and the kiwi recorder) or the Play client service in the Android
    /// guest (<see cref="SendPcsAsync{TRequest, TResponse}"/>: games, accounts, Android users, clipboard,
    /// notifications, files and purchases), the channel the matching answer or request comes back on. A request
    /// made while the emulator has no such channel (not started, or stopped) is not sent and answers false.
    /// What the channels, the boot log and the health reports bring back is turned into the module's state and
    /// events here.
    /// </summary>
    public sealed partial class KiwiEmulatorModule
    {
        private static readonly Logger _log = Logger.ForEnclosingType();
        private static readonly TimeSpan _defaultKiwiVmHwndTimeout = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan _defaultRequiredPackagesTimeout = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan _defaultKiwiVmModuleFailureTimeout = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan _defaultKiwiVmChangeCursorTimeout = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan _defaultWindowOpenTimeout = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan _defaultConnectivityMismatchCrashReportToUnhealthyDelay = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan _snapshotRestoreGpuControlConnectTimeout = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan _snapshotRestoreGpuControlResumeTimeout = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan CrashReportCooldownDelay = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan DefaultSystemHealthReportDelay = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Lines of the guest's serial log that mark how far Android has booted, with the progress (percent) each
        /// one stands for.
        /// </summary>
        private static readonly IList<(string, int)> _bootProgressLogStrings = new List<(string, int)>
        {
            ("Linux version", 10),
            ("init first stage started", 20),
            ("init second stage started", 40),
            ("starting service 'zygote'", 60),
            ("starting service 'bootanim'", 80),
            ("sys.boot_completed=1", 100),
        };

        /// <inheritdoc />
        public bool StartedFromSnapshot { get; private set; }

        /// <summary>
        /// The developer mode to sync with the guest, and whether the guest is connected to receive it.
        /// </summary>
        private partial struct DeveloperState
        {
            public DeveloperState(V1.DeveloperModeState DevState, bool IsGuestConnected)
            {
                this.DevState = DevState;
                this.IsGuestConnected = IsGuestConnected;
            }

            public V1.DeveloperModeState DevState { get; }

            public bool IsGuestConnected { get; }
        }

        private static KiwiEmulatorState DefaultKiwiEmulatorState() => new()
        {
            NotRunning = new NotRunning(),
            Guest = KiwiEmulatorState.Types.ConnectionStatus.NotAvailable,
            GuestAcpi = KiwiEmulatorState.Types.ConnectionStatus.NotAvailable,
            Host = KiwiEmulatorState.Types.ConnectionStatus.NotAvailable,
        };

        #region IKiwiEmulatorModule

        /// <inheritdoc />
        public Task RequestForegroundingPermissionAsync() =>
            ForegroundingPermissionAsync(new ForegroundingPermissionRequest());

        /// <summary>
        /// The filesystem the guest mounted its userdata with (as its boot log reports it, empty until then) and
        /// the one the emulator prefers; null before the emulator exists.
        /// </summary>
        public GuestDiskDetails GetGuestDiskDetails()
        {
            var kiwiEmulator = _kiwiEmulator;
            if (kiwiEmulator == null)
            {
                return null;
            }

            return new GuestDiskDetails
            {
                MountedFilesystemType = ToFileSystemTypeName(_guestFilesystemTypeEnum),
                PreferredFilesystemType = ToFileSystemTypeName(kiwiEmulator.PreferredFilesystemType),
            };
        }

        /// <inheritdoc />
        public SecureEnvState GetLastSecureEnvState() => _lastSecureEnvCommState?.SecureEnvState;

        /// <summary>
        /// The free space of the drive that holds the userdata folder, or null when it can't be read.
        /// </summary>
        public UserdataPreparationDetails GetUserDataPreparationDetails()
        {
            try
            {
                var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(_userDataModule.UserDataRootPath)));
                return new UserdataPreparationDetails { HostFreeSpaceBytes = drive.AvailableFreeSpace };
            }
            catch (Exception e)
            {
                _log.Warn($"Unable to read the free space of the userdata drive: {e.Message}");
                return null;
            }
        }

        /// <inheritdoc />
        public void RecordAppLaunchResult(bool success) => _kiwiEmulator?.SnapshotController?.RecordAppLaunchResult(success);

        #endregion

        #region IKiwiEmulatorRequestController

        public Task<bool> LaunchAsync(LaunchGamePcsRequest request) =>
            SendPcsAsync(IpcMethods.LaunchGamePcs, request);

        public Task<bool> ExitGameAsync(ExitGameRequest request) =>
            SendPcsAsync(IpcMethods.ExitGame, request);

        public Task<bool> InstallAsync(InstallGameRequest request) =>
            SendPcsAsync(IpcMethods.InstallGame, request);

        public Task<bool> CancelInstallAsync(CancelInstallRequest request) =>
            SendPcsAsync(IpcMethods.CancelInstall, request);

        public Task<bool> UninstallAsync(UninstallGameRequest request) =>
            SendPcsAsync(IpcMethods.UninstallGame, request);

        public Task<bool> AddAccountAsync(AddAccountRequest request) =>
            SendPcsAsync(IpcMethods.AddAccount, request);

        public Task<bool> RemoveAccountAsync(RemoveAccountRequest request) =>
            SendPcsAsync(IpcMethods.RemoveAccount, request);

        public Task<bool> SendGuestEventsStateAsync(GuestEventsState guestEventsState) =>
            SendPcsAsync(IpcMethods.SendGuestEventsState, guestEventsState);

        public Task<bool> SetMemorySizeAsync(SetVmMemorySizeRequest request) =>
            SendVmAsync(IpcMethods.SetVmMemorySize, request);

        public Task<bool> SetGuestModeAsync(SetGuestModeRequest request) =>
            SendVmAsync(IpcMethods.SetGuestMode, request);

        public Task<bool> HideWindowAsync(HideWindowRequest request) =>
            SendVmAsync(IpcMethods.HideWindow, request);

        public Task<bool> ShowWindowAsync(ShowWindowRequest request) =>
            SendVmAsync(IpcMethods.ShowWindow, request);

        public Task<bool> AddGuestDisplayAsync(AddGuestDisplayRequest request) =>
            SendVmAsync(IpcMethods.AddGuestDisplay, request);

        public Task<bool> RemoveGuestDisplayAsync(RemoveGuestDisplayRequest request) =>
            SendVmAsync(IpcMethods.RemoveGuestDisplay, request);

        public Task<bool> MapHwndToDisplayIdAsync(MapHwndToDisplayIdRequest request) =>
            SendVmAsync(IpcMethods.MapHwndToDisplayId, request);

        public Task<bool> SendSecurityChallengeToKiwiVmAsync(SecurityChallenge challenge) =>
            SendVmAsync(IpcMethods.SecurityChallenge, challenge);

        public Task<bool> SendSecurityChallengeToAndroidAsync(SecurityChallenge challenge) =>
            SendPcsAsync(IpcMethods.SecurityChallenge, challenge);

        public Task<bool> SetAndroidDisplayAsync(SetAndroidDisplayRequest request) =>
            SendVmAsync(IpcMethods.SetAndroidDisplay, request);

        public Task<bool> SetMouseInputModeAsync(SetMouseInputModeRequest request) =>
            SendVmAsync(IpcMethods.SetMouseInputMode, request);

        public Task<bool> ResetAdIdAsync(ResetAdIdRequest request) =>
            SendPcsAsync(IpcMethods.ResetAdId, request);

        public Task<bool> ResetPurchaseAuthSettingsAsync(ResetPurchaseAuthSettingsRequest request) =>
            SendPcsAsync(IpcMethods.ResetPurchaseAuthSettings, request);

        public Task<bool> SetAudioStateRequestAsync(SetAudioStateRequest request) =>
            SendVmAsync(IpcMethods.SetAudioStateRequest, request);

        public Task<bool> SetOverlayStateRequestAsync(SetOverlayStateRequest request) =>
            SendVmAsync(IpcMethods.SetOverlayStateRequest, request);

        public Task<bool> SuspendVmAsync(SuspendVmRequest request) =>
            SendVmAsync(IpcMethods.SuspendVm, request);

        public Task<bool> SendSessionInvariantsAsync(SessionInvariantsRequest request) =>
            SendVmAsync(IpcMethods.SessionInvariantsRequest, request);

        public Task<bool> SendGlobalStateAsync(GlobalStateRequest request) =>
            SendVmAsync(IpcMethods.GlobalStateRequest, request);

        public Task<bool> ResumeVmAsync(ResumeVmRequest request) =>
            SendVmAsync(IpcMethods.ResumeVm, request);

        public Task<bool> SetAuthTokenAsync(SetAuthTokenRequest request) =>
            SendVmAsync(IpcMethods.SetAuthToken, request);

        public Task<bool> ForegroundingPermissionAsync(ForegroundingPermissionRequest request) =>
            SendVmAsync(IpcMethods.ForegroundingPermissionRequest, request);

        public Task<bool> CollectMiniBugReportAsync(CollectMiniBugReportRequest request) =>
            SendPcsAsync(IpcMethods.CollectMiniBugReportRequest, request);

        public Task<bool> CancelMiniBugReportCollectionAsync(CancelMiniBugReportCollectionRequest request) =>
            SendPcsAsync(IpcMethods.CancelMiniBugReportCollectionRequest, request);

        public Task<bool> CompactGuestProcessesMemoryAsync(CompactGuestProcessesMemoryRequest request) =>
            SendVmAsync(IpcMethods.CompactGuestProcessesMemory, request);

        public Task<bool> SendPlayProtectScanRequestAsync() =>
            SendPcsAsync(IpcMethods.PlayProtectScanRequest, new PlayProtectScanRequest());

        public Task<bool> PerformGameNotificationActionAsync(AndroidNotificationAction action) =>
            SendPcsAsync(IpcMethods.AndroidNotificationAction, action);

        public Task<bool> CreateAndroidUserAsync(CreateAndroidUserRequest request) =>
            SendPcsAsync(IpcMethods.CreateAndroidUser, request);

        public Task<bool> RemoveAndroidUserAsync(RemoveAndroidUserRequest request) =>
            SendPcsAsync(IpcMethods.RemoveAndroidUser, request);

        public Task<bool> ClearAndroidUserAsync(ClearAndroidUserRequest request) =>
            SendPcsAsync(IpcMethods.ClearAndroidUser, request);

        public Task<bool> UpdateAndroidClipboardAsync(UpdateAndroidClipboardRequest request) =>
            SendPcsAsync(IpcMethods.UpdateAndroidClipboardRequest, request);

        public Task<bool> SendGuestTraceRequestAsync(GuestTraceRequest request) =>
            SendPcsAsync(IpcMethods.GuestTraceRequest, request);

        public Task<bool> SendWindowSettingsAsync(WindowSettingsState state) =>
            SendVmAsync(IpcMethods.WindowSettingsState, state);

        public Task<bool> ChangeCursorRequestPcsAsync(ChangeCursorRequest request) =>
            SendPcsAsync(IpcMethods.ChangeCursorRequest, request);

        public Task<bool> ChangeCursorRequestKiwiVmAsync(ChangeCursorRequest request) =>
            SendVmAsync(IpcMethods.ChangeCursorRequest, request);

        /// <summary>
        /// Card 0 is the controller the emulator's audio unit keeps for the whole session; otherwise the next free
        /// card. Invalid while the emulator has no audio unit.
        /// </summary>
        public Scoped<IAudioControlController> GetAvailableAudioController(bool onlyCard0 = false)
        {
            var audioControlUnit = _kiwiEmulator?.AudioControlUnit;
            if (audioControlUnit == null)
            {
                return Scoped<IAudioControlController>.Invalidated;
            }
#pragma warning disable CS0618 // card 0 is the one that supports audio synchronization
            return onlyCard0 ? audioControlUnit.GetController() : audioControlUnit.GetNextAvailableController();
#pragma warning restore CS0618
        }

        /// <summary>
        /// Sets the guest's vsync period; once the VM has it, the running state shows the refresh rate it gives.
        /// </summary>
        public async Task<bool> SetGuestVsyncAsync(SetGuestVsyncRequest request)
        {
            if (!await SendVmAsync(IpcMethods.SetGuestVsyncRequest, request))
            {
                return false;
            }

            if (request.VsyncPeriodNs > 0)
            {
                var refreshRate = (int)Math.Round(1e9 / request.VsyncPeriodNs);
                _kiwiEmulatorState.Mutate(state =>
                {
                    if (!state.IsRunning() || state.Running.RefreshRate == refreshRate)
                    {
                        return false;
                    }

                    state.Running.RefreshRate = refreshRate;
                    return true;
                });
            }

            return true;
        }

        public Task<bool> ShowOverlaySubpageAsync(ShowOverlaySubpageRequest request) =>
            SendVmAsync(IpcMethods.ShowOverlaySubpage, request);

        public Task<bool> UpdateSidebarStateAsync(UpdateSidebarStateRequest request) =>
            SendVmAsync(IpcMethods.UpdateSidebarStateRequest, request);

        public Task<bool> SendKiwiVmSystemHealthRequestAsync(KiwiVmSystemHealthRequest request) =>
            SendVmAsync(IpcMethods.KiwiVmSystemHealthRequest, request);

        public Task<bool> EnableSharpeningFilterAsync(SharpeningFilterRequest request) =>
            SendVmAsync(IpcMethods.SharpeningFilter, request);

        public Task<bool> UpdateDeveloperModeAsync(UpdateDeveloperModeRequest request) =>
            SendPcsAsync(IpcMethods.UpdateDeveloperMode, request);

        public Task<bool> SendFilePickerResponseAsync(FilePickerResponse response) =>
            SendPcsAsync(IpcMethods.FilePickerResult, response);

        /// <summary>
        /// Sends the packet over the emulator's file transfer channel once it is connected; nothing is sent while
        /// the emulator has none.
        /// </summary>
        public async Task SendFileTransferPacketAsync(FileTransferPacket packet, CancellationToken token)
        {
            var fileTransferCommService = _kiwiEmulator?.FileTransferCommService;
            if (fileTransferCommService == null)
            {
                _log.Warn($"no file transfer channel; dropping the file transfer packet.");
                return;
            }

            await WhenActive(fileTransferCommService.FileTransferCommController)
                .AsyncCall((controller, ct) => controller.SendPacketAsync(packet, token))
                .WithCancellation(token);
        }

        public Task<bool> SendPrepareFileForAndroidResponseAsync(PrepareFileForAndroidResponse response) =>
            SendPcsAsync(IpcMethods.PrepareFileForAndroidResult, response);

        public Task<bool> ProcessPurchaseCompletionAsync(ProcessPurchaseCompletionRequest request) =>
            SendPcsAsync(IpcMethods.ProcessPurchaseCompletion, request);

        #endregion

        #region IKiwiEmulatorScopedController

        /// <inheritdoc />
        public bool AdbEnabled => _adbModule.Enabled;

        /// <inheritdoc />
        public int AdbProxyPort => _adbModule.Enabled ? _adbModule.AdbProxyPort : -1;

        /// <inheritdoc />
        public void AdbConnect()
        {
            if (_adbModule.Enabled)
            {
                WhenActive(_adbModule.AdbController).BlockingCall(adb => adb.Connect());
            }
        }

        /// <inheritdoc />
        public void AdbDisconnect()
        {
            if (_adbModule.Enabled)
            {
                WhenActive(_adbModule.AdbController).BlockingCall(adb => adb.Disconnect());
            }
        }

        /// <summary>
        /// Connects the trace process when tracing is on (its controller is provided only then); otherwise does
        /// nothing.
        /// </summary>
        public async Task BsTraceConnectAsync()
        {
            if (_bsTraceModule == null || _bsTraceModule.BsTraceController.IsInvalidated)
            {
                return;
            }

            await WhenActive(_bsTraceModule.BsTraceController).AsyncCall((bsTrace, _) => bsTrace.ConnectAsync());
        }

        /// <summary>
        /// The trace process's pipe for the emulator, or null when tracing is off or not connected.
        /// </summary>
        public async Task<BsTraceConfiguration?> GetBsTraceConfigurationAsync()
        {
            if (_bsTraceModule == null || _bsTraceModule.BsTraceController.IsInvalidated)
            {
                return null;
            }

            return await WhenActive(_bsTraceModule.BsTraceController)
                .BlockingReturn(bsTrace => bsTrace.GetEmulatorConfiguration());
        }

        /// <inheritdoc />
        public async Task SecureEnvConnectAsync(bool enableSecureEnvKey, byte[] key)
        {
            await WhenActive(KiwiEmulator.SecureEnvCommUnit.Controller)
                .AsyncCall((secureEnv, _) => secureEnv.ConnectAsync(enableSecureEnvKey, key));
        }

        /// <inheritdoc />
        public Task<ISystemUsageMonitor> GetDiskUsageMonitorAsync(DiskArtifactType type, string path) =>
            WhenActive(_systemUtilizationModule.Controller)
                .BlockingReturn(utilization => utilization.CreateDiskMonitor(type, path));

        #endregion

        #region Channels, boot log and health reports

        private void ProcessChangeUserSettingsRequest(object sender, ChangeUserSettingsRequestArgs args) =>
            _userSettingsController.ProcessChangeUserSettingsRequest(args.Request);

        private void ProcessSetWindowModeRequest(object sender, SetWindowModeRequestArgs args) =>
            WindowModeSetRequested?.Invoke(this, args);

        private void ProcessChangeAndroidResolutionRequest(object sender, ChangeAndroidResolutionRequestArgs args) =>
            AndroidResolutionChangeRequested?.Invoke(this, new SetAndroidResolutionArgs(args.Request.GuestDisplayId));

        private void ProcessGuestLogEventsRequest(object sender, GuestLogEventsRequestArgs args) =>
            GuestLogEventsRequested?.Invoke(this, args);

        private void ProcessSetTombstoneProtoStateRequest(object sender, SetTombstoneProtoStateRequestArgs args) =>
            TombstoneProtoStateReceived?.Invoke(this, new TombstoneProtoStateArgs
            {
                TombstoneProtoState = args.Request.TombstoneProtoState,
                ResetGuestCrashTimestampUsec = args.Request.ResetGuestCrashTimestampUsec,
            });

        private void ProcessToggleSidebarVisibilityRequest(object sender, ToggleSidebarVisibilityRequestArgs args) =>
            ToggleSidebarVisibilityRequested?.Invoke(this, args);

        private void ProcessFilePickerRequest(object sender, FilePickerRequestArgs args) =>
            FilePickerRequestArgsReceived?.Invoke(this, args);

        private void ProcessPrepareFileForAndroidRequest(object sender, PrepareFileForAndroidRequestArgs args) =>
            PrepareFileForAndroidRequestArgsReceived?.Invoke(this, args);

        private void ProcessGuestTombstone(object sender, TombstoneReceivedEventArgs args) =>
            TombstoneReceived?.Invoke(this, args);

        private void OnFileTransferPacketReceived(object sender, FileTransferPacket packet) =>
            FileTransferPacketReceived?.Invoke(this, new FileTransferPacketArgs(packet));

        private void ProcessChangeVolumeSettingRequest(object sender, ChangeVolumeSettingArgs args) =>
            VolumeSettingChangeRequested?.Invoke(this, args);

        private void ProcessGuestUseKiwiMouseRequest(object sender, GuestUseKiwiMouseRequestArgs args) =>
            GuestUseKiwiMouseRequested?.Invoke(this, new UseKiwiMouseArgs(args.GuestDisplayId));

        /// <summary>
        /// Sidebar buttons the guest reports are raised for the surfaces; volume changes carry no sidebar action
        /// (the audio session handles those).
        /// </summary>
        private void HandleProcessSidebarUserActionRequest(object sender, ProcessSidebarUserActionRequestArgs args)
        {
            if (args.Request.Action?.SidebarUserAction is { } action)
            {
                ProcessSidebarUserActionRequested?.Invoke(
                    this, new ProcessSidebarUserActionArgs(args.Request.HostDisplayId, action));
            }
        }

        /// <summary>
        /// The guest asks for the Play Store details page of a package; raised on a background task so the
        /// channel's reader is not held by the subscribers.
        /// </summary>
        private void ProcessGuestNavigateRequest(object sender, GuestNavigateRequestArgs args)
        {
            var request = args.Request;
            if (string.IsNullOrEmpty(request.PackageName))
            {
                _log.Warn($"ignoring a guest navigation request without a package name.");
                return;
            }

            _processGuestNavigateRequestTask = Task.Run(() => PlayStoreDetailsNavigationRequested?.Invoke(
                this, new Emulator.PlayStoreDetailsNavigationArgs(request.UserId, request.PackageName)));
        }

        /// <summary>
        /// Keeps the Android users the guest reports, by user id, in the emulator state.
        /// </summary>
        private void ProcessAndroidUserState(object sender, AndroidUserStateArgs args)
        {
            var userState = args.State;
            long userId = userState.UserId?.Id ?? 0;
            _kiwiEmulatorState.Mutate(state =>
            {
                if (state.AndroidUserStates.TryGetValue(userId, out var current) && current.Equals(userState))
                {
                    return false;
                }

                state.AndroidUserStates[userId] = userState;
                return true;
            });
        }

        /// <summary>
        /// The guest asks for another cursor: the VM draws it. A send that fails or takes longer than
        /// <see cref="_kiwiVmChangeCursorTimeout"/> is logged.
        /// </summary>
        private void ProcessChangeCursorRequest(object sender, ChangeCursorRequestArgs args) =>
            BackgroundOperations.Add(ForwardChangeCursorAsync(args.Request));

        private async Task ForwardChangeCursorAsync(ChangeCursorRequest request)
        {
            var send = ChangeCursorRequestKiwiVmAsync(request);
            if (await Task.WhenAny(send, Task.Delay(_kiwiVmChangeCursorTimeout)) != send)
            {
                _log.Warn($"the Kiwi VM did not take the cursor change within {_kiwiVmChangeCursorTimeout}.");
            }
            else if (!await send)
            {
                _log.Warn($"failed to send the cursor change to the Kiwi VM.");
            }
        }

        /// <summary>
        /// With dynamic memory management, the VM's memory follows the memory policy's recommendation.
        /// </summary>
        private void HandleMemoryRecommendationChanged(object sender, MemoryRecommendationArgs args)
        {
            if (_dynamicMemoryManagementEnabled && args.Recommendation.RecommendedRamMb is int recommendedRamMb)
            {
                BackgroundOperations.Add(SetMemorySizeAsync(
                    new SetVmMemorySizeRequest { VmMemorySizeMb = (ulong)recommendedRamMb }));
            }
        }

        /// <summary>
        /// Tells the emulator whether the overlay offers the FPS cap setting this session.
        /// </summary>
        private void SetOverlayFpsSettingFlag() =>
            BackgroundOperations.Add(SendSessionInvariantsAsync(new SessionInvariantsRequest
            {
                OverlayFpsCapSettingEnabled =
                    _phenotypeFlagsController.Flags.DynamicFpsCapFeature.EnableOverlayFpsCapSetting,
            }));

        /// <summary>
        /// Sends the Windows display language and region to the guest once it is connected.
        /// </summary>
        private async Task UpdateLocaleAsync()
        {
            try
            {
                await _kiwiEmulatorState.WaitUntil(
                    state => state.Guest == KiwiEmulatorState.Types.ConnectionStatus.Connected,
                    Controller.InvalidationToken);
                await SendPcsAsync(IpcMethods.SetLocale, new SetLocaleRequest
                {
                    Language = _systemSettingsModule.Language ?? "",
                    Region = _systemSettingsModule.Region ?? "",
                });
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Sends the user settings to the guest while it is connected.
        /// </summary>
        private void BroadcastUserSettings(UserSettingsState settings)
        {
            if (_kiwiEmulatorState.GetCurrentState().Guest == KiwiEmulatorState.Types.ConnectionStatus.Connected)
            {
                BackgroundOperations.Add(SendPcsAsync(IpcMethods.BroadcastUserSettings, settings));
            }
        }

        /// <summary>
        /// The guest connection: its status and the Play client service state go into the emulator state; the
        /// guest health reports run while it is connected, and it gets the user settings when it connects.
        /// </summary>
        private void ProcessPcsCommState(PcsCommState pcsCommState)
        {
            bool connected = pcsCommState.StatusCase == PcsCommState.StatusOneofCase.Connected;
            var status = connected
                ? KiwiEmulatorState.Types.ConnectionStatus.Connected
                : KiwiEmulatorState.Types.ConnectionStatus.NotConnected;
            bool wasConnected = false;
            _kiwiEmulatorState.Mutate(state =>
            {
                wasConnected = state.Guest == KiwiEmulatorState.Types.ConnectionStatus.Connected;
                bool booted = connected && state.IsRunning() && state.Running.SessionInfo is
                    { Result: EmulatorSessionInfo.Types.EmulatorLaunchResult.Unknown };
                if (state.Guest == status && !booted && Equals(state.PcsState, pcsCommState.PcsState))
                {
                    return false;
                }

                state.Guest = status;
                state.PcsState = pcsCommState.PcsState;
                if (booted)
                {
                    RecordBoot(state.Running.SessionInfo);
                }

                return true;
            });

            if (connected && !wasConnected)
            {
                _pcsSystemHealthReporter.Start();
                BackgroundOperations.Add(SendPcsAsync(
                    IpcMethods.BroadcastUserSettings,
                    _userSettingsModule.ObservableSettingsState.GetCurrentState()));
            }
            else if (!connected && wasConnected)
            {
                _pcsSystemHealthReporter.Stop();
            }
        }

        /// <summary>
        /// The guest's first connection while running ends the launch: it succeeded, its timings close and it
        /// is recorded.
        /// </summary>
        private void RecordBoot(EmulatorSessionInfo sessionInfo)
        {
            sessionInfo.Result = EmulatorSessionInfo.Types.EmulatorLaunchResult.Success;
            if (_kiwiEmulator?.DurationTimer is { } durationTimer)
            {
                durationTimer.SetDurationLength(sessionInfo.TotalLaunchDuration);
                durationTimer.SetDurationLength(sessionInfo.LaunchTiming.TotalDuration);
                durationTimer.SetDurationLength(sessionInfo.LaunchTiming.PcsConnectionDuration);
            }

            _recorderLogger.LogInstantEventWithMetric(BattlestarEventCode.EmulatorLaunched,
                sessionInfo.TotalLaunchDuration.LengthMs,
                new RecordDetails { EmulatorLaunchDetails = sessionInfo.ConvertToEmulatorLaunchDetails() });
        }

        /// <summary>
        /// The VM connection: its status and the VM's reported state go into the emulator state. A running
        /// emulator whose VM connects is healthy until a check fails; the VM health reports run while it is
        /// connected.
        /// </summary>
        private async Task ObserveKiwiVmCommStatesAsync(CancellationToken ct)
        {
            await foreach (KiwiVmCommState kiwiVmCommState in KiwiEmulator.KiwiVmCommUnit.ObservableKiwiVmCommState.AllChangesAsync(ct))
            {
                bool connected = kiwiVmCommState.StatusCase == KiwiVmCommState.StatusOneofCase.Connected;
                var status = connected
                    ? KiwiEmulatorState.Types.ConnectionStatus.Connected
                    : KiwiEmulatorState.Types.ConnectionStatus.NotConnected;
                bool wasConnected = false;
                _kiwiEmulatorState.Mutate(state =>
                {
                    wasConnected = state.Host == KiwiEmulatorState.Types.ConnectionStatus.Connected;
                    bool becomesHealthy = connected && state.IsRunning() &&
                        state.Running.HealthStatus is HealthStatus.Unknown or HealthStatus.NotReady;
                    if (state.Host == status && !becomesHealthy &&
                        Equals(state.KiwiVmState, kiwiVmCommState.KiwiVmState) &&
                        Equals(state.KiwiVmProcessState, kiwiVmCommState.KiwiVmProcessState))
                    {
                        return false;
                    }

                    state.Host = status;
                    state.KiwiVmState = kiwiVmCommState.KiwiVmState;
                    state.KiwiVmProcessState = kiwiVmCommState.KiwiVmProcessState;
                    if (becomesHealthy)
                    {
                        state.Running.HealthStatus = HealthStatus.Healthy;
                        _kiwiEmulator?.DurationTimer?.SetDurationLength(
                            state.Running.SessionInfo.LaunchTiming.KiwiVmConnectionDuration);
                    }

                    return true;
                });

                if (connected && !wasConnected)
                {
                    _kiwiVmSystemHealthReporter.Start();
                }
                else if (!connected && wasConnected)
                {
                    _kiwiVmSystemHealthReporter.Stop();
                }
            }
        }

        private void ObserveEmulatorWindowState(EmulatorWindowState windowState) =>
            _kiwiEmulatorState.Mutate(state =>
            {
                if (Equals(state.WindowState, windowState))
                {
                    return false;
                }

                state.WindowState = windowState;
                return true;
            });

        /// <summary>
        /// Keeps the last secure environment state for <see cref="GetLastSecureEnvState"/>.
        /// </summary>
        private void ObserveSecureEnvState(SecureEnvCommState secureEnvCommState)
        {
            if (!Equals(_lastSecureEnvCommState?.SecureEnvState, secureEnvCommState.SecureEnvState))
            {
                _log.Info($"secure env state: {secureEnvCommState.SecureEnvState}");
            }

            _lastSecureEnvCommState = secureEnvCommState;
        }

        private void ProcessPcsSystemHealthReport(object sender, PcsSystemHealthReportArgs args)
        {
            _pcsSystemHealthReporter.NumConsecutiveMissingReports = 0;
            _lastPcsConnectivityReportTimestamp = _clock.UtcNow.ToUnixTimeMilliseconds();
        }

        private void ProcessKiwiVmSystemHealthReport(object sender, KiwiVmSystemHealthReportArgs args)
        {
            _kiwiVmSystemHealthReporter.NumConsecutiveMissingReports = 0;
            KiwiVmSystemHealthReportReceived?.Invoke(this, args);
        }

        private Task<bool> SendPcsSystemHealthRequestAsync() =>
            SendPcsAsync(IpcMethods.PcsSystemHealthRequest, new PcsSystemHealthRequest());

        private Task<bool> SendKiwiVmSystemHealthRequestAsync() =>
            SendKiwiVmSystemHealthRequestAsync(new KiwiVmSystemHealthRequest());

        private void TryMarkAsUnhealthyDueToMissingPcsSystemHealthReports(object sender, EventArgs args)
        {
            _log.Warn($"the Play client service missed {_pcsSystemHealthReporter.NumConsecutiveMissingReports - 1} ",
                $"health reports; marking the emulator unhealthy.");
            _pcsSystemHealthReporter.Stop();
            MarkAsUnhealthy(HealthStatus.PlayClientServiceHealthCheckFail);
        }

        private void TryMarkAsUnhealthyDueToMissingKiwiVmSystemHealthReportLimitReached(object sender, EventArgs args)
        {
            _log.Warn($"the Kiwi VM missed {_kiwiVmSystemHealthReporter.NumConsecutiveMissingReports - 1} ",
                $"health reports; marking the emulator unhealthy.");
            _kiwiVmSystemHealthReporter.Stop();
            MarkAsUnhealthy(HealthStatus.VmUnhealthy);
        }

        private void HandleFailedToSendPcsSystemHealthRequest(object sender, EventArgs args) =>
            _log.Warn($"failed to send a health request to the Play client service.");

        private void HandleFailedToSendKiwiVmSystemHealthRequest(object sender, EventArgs args) =>
            _log.Warn($"failed to send a health request to the Kiwi VM.");

        /// <summary>
        /// Marks a running emulator unhealthy with <paramref name="healthStatus"/>; the emulator then stops.
        /// </summary>
        private void MarkAsUnhealthy(HealthStatus healthStatus) =>
            _kiwiEmulatorState.Mutate(state =>
            {
                if (!state.IsRunning() || state.Running.HealthStatus == healthStatus)
                {
                    return false;
                }

                _log.Warn($"marking the emulator unhealthy: {healthStatus}.");
                state.Running.HealthStatus = healthStatus;
                return true;
            });

        private void ResetNetworkConnectivityMismatchState()
        {
            _networkConnectivityMismatchCount = 0;
            _lastPcsConnectivityReportTimestamp = 0;
        }

        private void OnBootProgressUpdated(object sender, BootProgressUpdateEventArgs args) =>
            _kiwiEmulatorState.Mutate(state =>
            {
                var sessionInfo = state.Starting?.SessionInfo ?? state.Running?.SessionInfo;
                if (sessionInfo == null || sessionInfo.AndroidBootProgress >= args.BootProgress)
                {
                    return false;
                }

                sessionInfo.AndroidBootProgress = args.BootProgress;
                return true;
            });

        /// <summary>
        /// The boot log shows a failure that only wiping the user data mends: its lines are raised for the data
        /// wipe flow.
        /// </summary>
        private void OnAndroidWipeRequired(object sender, EventArgs args)
        {
            var bootFailureLogs = _androidBootMonitor?.BootFailureLogs ?? new HashSet<string>();
            _log.Warn($"the guest's boot log asks for a data wipe ({bootFailureLogs.Count} failure lines).");
            BootErrorLogsReceived?.Invoke(this, string.Join(Environment.NewLine, bootFailureLogs));
        }

        private void OnUserdataFileSystemMounted(object sender, string fileSystemType)
        {
            _log.Info($"the guest mounted its userdata as {fileSystemType}.");
            _guestFilesystemTypeEnum = fileSystemType switch
            {
                Ext4FileSystemType => GuestFilesystemType.GuestFilesystemExt4,
                F2FsFileSystemType => GuestFilesystemType.GuestFilesystemF2fs,
                _ => GuestFilesystemType.Unspecified,
            };
        }

        private void OnGuestAcpiDaemonReady(object sender, EventArgs args) =>
            _kiwiEmulatorState.Mutate(state =>
            {
                if (state.GuestAcpi == KiwiEmulatorState.Types.ConnectionStatus.Connected)
                {
                    return false;
                }

                state.GuestAcpi = KiwiEmulatorState.Types.ConnectionStatus.Connected;
                return true;
            });

        private void OnDoubleFaultPanic(object sender, EventArgs args) => OnGuestPanic("double fault");

        private void OnKernelPanic(object sender, EventArgs args) => OnGuestPanic("kernel");

        private void OnGuestPanic(string kind)
        {
            _log.Error($"the guest's boot log shows a {kind} panic.");
            _kiwiEmulatorState.Mutate(state =>
            {
                if (state.GuestKernelPanicDetected)
                {
                    return false;
                }

                state.GuestKernelPanicDetected = true;
                return true;
            });
            MarkAsUnhealthy(HealthStatus.VmUnhealthy);
        }

        private void DisposeAndroidLogWatcher()
        {
            var androidLogWatcher = Interlocked.Exchange(ref _androidLogWatcher, null);
            if (androidLogWatcher != null)
            {
                androidLogWatcher.Created -= OnAndroidLogCreated;
                androidLogWatcher.Dispose();
            }
        }

        /// <summary>
        /// Lets the boot monitor read what is left of the log (for at most <see cref="_bootMonitorFlushTimeout"/>),
        /// then disposes it; with <paramref name="unsubscribe"/> its events are detached first.
        /// </summary>
        private async Task StopAndroidBootMonitorAsync(bool unsubscribe, bool disposeWatcher)
        {
            if (disposeWatcher)
            {
                DisposeAndroidLogWatcher();
            }

            var androidBootMonitor = Interlocked.Exchange(ref _androidBootMonitor, null);
            if (androidBootMonitor == null)
            {
                return;
            }

            if (unsubscribe)
            {
                androidBootMonitor.AndroidWipeRequired -= OnAndroidWipeRequired;
                androidBootMonitor.BootProgressUpdated -= OnBootProgressUpdated;
                androidBootMonitor.UserdataFsDetected -= OnUserdataFileSystemMounted;
                androidBootMonitor.GuestAcpiDaemonReady -= OnGuestAcpiDaemonReady;
                androidBootMonitor.DoubleFaultPanic -= OnDoubleFaultPanic;
                androidBootMonitor.KernelPanic -= OnKernelPanic;
            }

            try
            {
                using var flushTimeout = new CancellationTokenSource(_bootMonitorFlushTimeout);
                await androidBootMonitor.CheckLogsAsync(flushTimeout.Token);
            }
            catch (Exception e)
            {
                _log.Info($"boot monitor flush ended: {e.Message}");
            }
            finally
            {
                androidBootMonitor.Dispose();
            }
        }

        /// <summary>
        /// The emulator's creation scope ends: the emulator is stopped and its events detached; the scope disposes
        /// it.
        /// </summary>
        private async Task InvalidateKiwiEmulatorAsync()
        {
            var kiwiEmulator = _kiwiEmulator;
            if (kiwiEmulator == null)
            {
                return;
            }

            try
            {
                await kiwiEmulator.StopAsync(Stopping.Types.StoppingReason.StoppingDueToExternalStateChange);
                await kiwiEmulator.GetCurrentStoppingTask();
            }
            catch (Exception e)
            {
                _log.Warn($"stopping the emulator on invalidation failed: {e.Message}");
            }
            finally
            {
                kiwiEmulator.EmulatorStarted -= OnEmulatorStarted;
                kiwiEmulator.EmulatorStopping -= OnEmulatorStopping;
                kiwiEmulator.EmulatorStopped -= OnEmulatorStopped;
            }
        }

        private static string ToFileSystemTypeName(GuestFilesystemType type) => type switch
        {
            GuestFilesystemType.GuestFilesystemExt4 => Ext4FileSystemType,
            GuestFilesystemType.GuestFilesystemF2fs => F2FsFileSystemType,
            _ => "",
        };

        #endregion

        /// <summary>
        /// Sends a request to the Kiwi VM service; false when the emulator has no VM channel or the request fails.
        /// </summary>
        private async Task<bool> SendVmAsync<TRequest, TResponse>(IpcMethod<TRequest, TResponse> method, TRequest request)
        {
            var kiwiVmCommUnit = _kiwiEmulator?.KiwiVmCommUnit;
            if (kiwiVmCommUnit == null)
            {
                _log.Warn($"no Kiwi VM channel; not sending {typeof(TRequest).Name}.");
                return false;
            }

            return await kiwiVmCommUnit.Controller.RequestAsync(method, request);
        }

        /// <summary>
        /// Sends a request to the Play client service in the guest; false when the emulator has no guest channel
        /// or the request fails.
        /// </summary>
        private async Task<bool> SendPcsAsync<TRequest, TResponse>(IpcMethod<TRequest, TResponse> method, TRequest request)
        {
            var pcsCommUnit = _kiwiEmulator?.PcsCommUnit;
            if (pcsCommUnit == null)
            {
                _log.Warn($"no Play client service channel; not sending {typeof(TRequest).Name}.");
                return false;
            }

            return await pcsCommUnit.PcsCommController.RequestAsync(method, request);
        }
    }
}

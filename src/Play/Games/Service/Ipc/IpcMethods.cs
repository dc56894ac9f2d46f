/*
 * Builds a fixed table of typed IPC method descriptors, each binding one Proto3 request message
 * type to one response message type through a request accessor and a response accessor from
 * DatagramUtil. Every public member is a static readonly field set by the private IpcMethodWith
 * helper. The table is therefore created once, in textual order, when the class is first
 * initialized, and can't be reassigned afterwards. Every entry replies with EmptyResponse except
 * RemoveGuestDisplay, which has its own response type. Several state, result and response messages
 * sit in the request slot, so a message's name doesn't show which side of a descriptor it
 * occupies.
 */
namespace Google.Play.Games.Service.Ipc
{
    /// <summary>
    /// IPC methods (Proto3 request/response pairs) supported by the service.
    /// </summary>
    public static class IpcMethods
    {
        /// <summary>
        /// Lets the compiler infer TRequest and TResponse from the two accessor arguments. A
        /// generic method infers type arguments, but a constructor call would need both long
        /// message type names written out again on every field. The inferred pair fixes the closed
        /// IpcMethod type that is returned. An accessor for the wrong message therefore yields a
        /// different closed type than the field declares, and the assignment can't accept it
        /// without a conversion.
        /// </summary>
        private static IpcMethod<TRequest, TResponse> IpcMethodWith<TRequest, TResponse>(
            DatagramUtil.RequestAccessor<TRequest> requestAccessor,
            DatagramUtil.ResponseAccessor<TResponse> responseAccessor)
        {
            // Returns a new descriptor on each call, and each field passes freshly created
            // accessors. No two fields share a descriptor or an accessor object, not even the many
            // identical EmptyResponseAccessor arguments.
            return new IpcMethod<TRequest, TResponse>(requestAccessor, responseAccessor);
        }

        // User API surface
        // ================

        // User requests
        public static readonly IpcMethod<Hpe.Service.V1.LaunchGameRequest, Hpe.Service.V1.EmptyResponse>
            LaunchGame = IpcMethodWith(new DatagramUtil.LaunchGameRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// If any accessor constructor in these initializers throws, the type initializer fails.
        /// Every later access to any IpcMethods field then throws TypeInitializationException, not
        /// only access to the entry whose accessor failed.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.LaunchGamePcsRequest, Hpe.Service.V1.EmptyResponse>
            LaunchGamePcs = IpcMethodWith(new DatagramUtil.LaunchGamePcsRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// The runtime runs the type initializer once and finishes it before other threads can read
        /// these fields. Concurrent first use therefore sees every descriptor already assigned
        /// rather than null.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.PreparePurchaseRequest, Hpe.Service.V1.EmptyResponse>
            PreparePurchase = IpcMethodWith(new DatagramUtil.PreparePurchaseRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// PreparePurchase and LaunchPurchase are separate descriptors with unrelated message
        /// types, and nothing in this table links them or orders one before the other.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.LaunchPurchaseRequest, Hpe.Service.V1.EmptyResponse>
            LaunchPurchase = IpcMethodWith(new DatagramUtil.LaunchPurchaseRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// ExitGame, UserExitGame and UserExitGameFromVm each have their own request message and
        /// accessor. Choosing one of them selects a different request type, even though all three
        /// reply with EmptyResponse.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.ExitGameRequest, Hpe.Service.V1.EmptyResponse>
            ExitGame = IpcMethodWith(new DatagramUtil.ExitGameRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// No initializer reads another field of this class, so none depends on the fields above it
        /// having been assigned; each one only calls IpcMethodWith with new accessors.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.InstallGameRequest, Hpe.Service.V1.EmptyResponse>
            InstallGame = IpcMethodWith(new DatagramUtil.InstallGameRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// InstallGame, CancelInstall and UninstallGame each bind a distinct request type, and the
        /// table keeps no state linking them.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.CancelInstallRequest, Hpe.Service.V1.EmptyResponse>
            CancelInstall = IpcMethodWith(new DatagramUtil.CancelInstallRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        // hpe_service
        public static readonly IpcMethod<Hpe.Service.V1.UpdateGameRequest, Hpe.Service.V1.EmptyResponse>
            UpdateGame = IpcMethodWith(new DatagramUtil.UpdateGameRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// The field name UpdateEmulatorTime differs from its message and accessor, which are both
        /// named UpdateSystemTimeRequest, so a search by message name won't turn up the field name.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.UpdateSystemTimeRequest, Hpe.Service.V1.EmptyResponse>
            UpdateEmulatorTime = IpcMethodWith(new DatagramUtil.UpdateSystemTimeRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// SetLocale and SetKeyboardLayout use separate message types and accessors, so changing
        /// the fields of one message leaves the other descriptor unaffected.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.SetLocaleRequest, Hpe.Service.V1.EmptyResponse>
            SetLocale = IpcMethodWith(new DatagramUtil.SetLocaleRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.SetKeyboardLayoutRequest, Hpe.Service.V1.EmptyResponse>
            SetKeyboardLayout = IpcMethodWith(new DatagramUtil.SetKeyboardLayoutRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// SyncLocalState, SyncSessionInvariants and the overlay group's SessionInvariantsRequest
        /// are three distinct message types, and nothing in this table relates them.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.SyncLocalStateRequest, Hpe.Service.V1.EmptyResponse>
            SyncLocalState = IpcMethodWith(new DatagramUtil.SyncLocalStateRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.UpdateLibraryStateRequest, Hpe.Service.V1.EmptyResponse>
            UpdateLibraryState = IpcMethodWith(new DatagramUtil.UpdateLibraryStateRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.SyncSessionInvariantsRequest, Hpe.Service.V1.EmptyResponse>
            SyncSessionInvariants = IpcMethodWith(new DatagramUtil.SyncSessionInvariantsRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// AddAccount, RemoveAccount and the later ConfirmAccountSwitch each have their own request
        /// type, and each is answered by EmptyResponse.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.AddAccountRequest, Hpe.Service.V1.EmptyResponse>
            AddAccount = IpcMethodWith(new DatagramUtil.AddAccountRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.RemoveAccountRequest, Hpe.Service.V1.EmptyResponse>
            RemoveAccount = IpcMethodWith(new DatagramUtil.RemoveAccountRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.SwitchInstanceRequest, Hpe.Service.V1.EmptyResponse>
            SwitchInstance = IpcMethodWith(new DatagramUtil.SwitchInstanceRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// The word order differs here: the field is UpdateUserState, but the message and accessor
        /// are UserStateUpdate, and unlike most messages it has no Request suffix.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.UserStateUpdate, Hpe.Service.V1.EmptyResponse>
            UpdateUserState = IpcMethodWith(new DatagramUtil.UserStateUpdateAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// RefreshAccessToken and SetAuthToken in the hpe_app group are unrelated message types,
        /// each with its own accessor.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.RefreshAccessTokenRequest, Hpe.Service.V1.EmptyResponse>
            RefreshAccessToken = IpcMethodWith(new DatagramUtil.RefreshAccessTokenRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.UninstallGameRequest, Hpe.Service.V1.EmptyResponse>
            UninstallGame = IpcMethodWith(new DatagramUtil.UninstallGameRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.FstLoginRequest, Hpe.Service.V1.EmptyResponse>
            FstLogin = IpcMethodWith(new DatagramUtil.FstLoginRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// This entry and ChangeUserSettings are the only ones whose request types come from
        /// Hpe.Shared.V1. Their reply is still Hpe.Service.V1.EmptyResponse, so two namespaces meet
        /// in one descriptor.
        /// </summary>
        public static readonly IpcMethod<Hpe.Shared.V1.UserSettingsState, Hpe.Service.V1.EmptyResponse>
            BroadcastUserSettings = IpcMethodWith(new DatagramUtil.UserSettingsStateAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// ChangeUserSettingsRequest and the UserSettingsState message above are different types,
        /// so the broadcast and the change request can't be swapped for each other.
        /// </summary>
        public static readonly IpcMethod<Hpe.Shared.V1.ChangeUserSettingsRequest, Hpe.Service.V1.EmptyResponse>
            ChangeUserSettings = IpcMethodWith(new DatagramUtil.ChangeUserSettingsRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// These four KiwiVm entries put state messages, not requests, in the request slot, and
        /// their field names repeat the message names exactly.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.KiwiVmAudioStates, Hpe.Service.V1.EmptyResponse>
            KiwiVmAudioStates = IpcMethodWith(new DatagramUtil.KiwiVmAudioStatesAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.KiwiVmDisplayState, Hpe.Service.V1.EmptyResponse>
            KiwiVmDisplayState = IpcMethodWith(new DatagramUtil.KiwiVmDisplayStateAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.KiwiVmState, Hpe.Service.V1.EmptyResponse>
            KiwiVmState = IpcMethodWith(new DatagramUtil.KiwiVmStateAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.KiwiVmProcessState, Hpe.Service.V1.EmptyResponse>
            KiwiVmProcessState = IpcMethodWith(new DatagramUtil.KiwiVmProcessStateAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// The field and accessor use the short name PcsState, while the message type is
        /// PlayClientServiceState.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.PlayClientServiceState, Hpe.Service.V1.EmptyResponse>
            PcsState = IpcMethodWith(new DatagramUtil.PcsStateAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.AndroidUserState, Hpe.Service.V1.EmptyResponse>
            AndroidUserState = IpcMethodWith(new DatagramUtil.AndroidUserStateAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.CompleteOnboardingRequest, Hpe.Service.V1.EmptyResponse>
            CompleteOnboarding = IpcMethodWith(new DatagramUtil.CompleteOnboardingRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.UserExitGameRequest, Hpe.Service.V1.EmptyResponse>
            UserExitGame = IpcMethodWith(new DatagramUtil.UserExitGameRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.UserExitGameFromVmRequest, Hpe.Service.V1.EmptyResponse>
            UserExitGameFromVm = IpcMethodWith(new DatagramUtil.UserExitGameFromVmRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// RestartClient and ClientNavigate have their own messages; ClientNavigate is distinct
        /// from GuestNavigate in the hpe_desktop group.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.RestartClientRequest, Hpe.Service.V1.EmptyResponse>
            RestartClient = IpcMethodWith(new DatagramUtil.RestartClientRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.ClientNavigateRequest, Hpe.Service.V1.EmptyResponse>
            ClientNavigate = IpcMethodWith(new DatagramUtil.ClientNavigateRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        // hpe_desktop

        public static readonly IpcMethod<Hpe.Service.V1.ShowWindowRequest, Hpe.Service.V1.EmptyResponse>
            ShowWindow = IpcMethodWith(new DatagramUtil.ShowWindowRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// ShowWindow and HideWindow are two independent entries rather than one entry with a flag,
        /// and each has its own request type.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.HideWindowRequest, Hpe.Service.V1.EmptyResponse>
            HideWindow = IpcMethodWith(new DatagramUtil.HideWindowRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// AddGuestDisplay replies with EmptyResponse, unlike RemoveGuestDisplay just below. The
        /// AddGuestDisplayResponse message is not this entry's reply; it is the request type of a
        /// separate descriptor.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.AddGuestDisplayRequest, Hpe.Service.V1.EmptyResponse>
            AddGuestDisplay = IpcMethodWith(new DatagramUtil.AddGuestDisplayRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// This is the only entry whose response side is not EmptyResponse.
        /// RemoveGuestDisplayResponse is read through its own RemoveGuestDisplayResponseAccessor,
        /// so a change to that message means keeping the accessor and the type argument in step.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.RemoveGuestDisplayRequest, Hpe.Service.V1.RemoveGuestDisplayResponse>
            RemoveGuestDisplay = IpcMethodWith(new DatagramUtil.RemoveGuestDisplayRequestAccessor(), new DatagramUtil.RemoveGuestDisplayResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.MapHwndToDisplayIdRequest, Hpe.Service.V1.EmptyResponse>
            MapHwndToDisplayId = IpcMethodWith(new DatagramUtil.MapHwndToDisplayIdRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// A response-named message sits in the request slot with an EmptyResponse reply. In this
        /// table, AddGuestDisplayResponse appears only here, as a request type.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.AddGuestDisplayResponse, Hpe.Service.V1.EmptyResponse>
            AddGuestDisplayResponse = IpcMethodWith(new DatagramUtil.AddGuestDisplayResponseAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.SetWindowModeRequest, Hpe.Service.V1.EmptyResponse>
            SetWindowMode = IpcMethodWith(new DatagramUtil.SetWindowModeRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// The field, message and accessor names all differ: EmulatorShutdown, ShutdownRequest and
        /// EmulatorShutdownRequestAccessor.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.ShutdownRequest, Hpe.Service.V1.EmptyResponse>
            EmulatorShutdown = IpcMethodWith(new DatagramUtil.EmulatorShutdownRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// GuestLogEventsRequest has its own accessor and is answered by EmptyResponse, like the
        /// other desktop entries around it.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.GuestLogEventsRequest, Hpe.Service.V1.EmptyResponse>
            GuestLogEvents = IpcMethodWith(new DatagramUtil.GuestLogEventsRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// SetVmMemorySize is a separate request type from ConfigureHypervisor in the hpe_app
        /// group; the table doesn't tie them together.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.SetVmMemorySizeRequest, Hpe.Service.V1.EmptyResponse>
            SetVmMemorySize = IpcMethodWith(new DatagramUtil.SetVmMemorySizeRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.LaunchFeedbackRequest, Hpe.Service.V1.EmptyResponse>
            LaunchFeedback = IpcMethodWith(new DatagramUtil.LaunchFeedbackRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// SecurityTrigger, SecurityChallenge and SecuritySignal are three separate entries, each
        /// replying with EmptyResponse. Any sequence among them is not expressed in this table.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.SecurityTrigger, Hpe.Service.V1.EmptyResponse>
            SecurityTrigger = IpcMethodWith(new DatagramUtil.SecurityTriggerAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.SecurityChallenge, Hpe.Service.V1.EmptyResponse>
            SecurityChallenge = IpcMethodWith(new DatagramUtil.SecurityChallengeAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.SecuritySignal, Hpe.Service.V1.EmptyResponse>
            SecuritySignal = IpcMethodWith(new DatagramUtil.SecuritySignalAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// The field is SendGuestEventsState, while the message and accessor are GuestEventsState.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.GuestEventsState, Hpe.Service.V1.EmptyResponse>
            SendGuestEventsState = IpcMethodWith(new DatagramUtil.GuestEventsStateAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// DesktopClientState puts a state message in the request slot, and its field name matches
        /// the message name.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.DesktopClientState, Hpe.Service.V1.EmptyResponse>
            DesktopClientState = IpcMethodWith(new DatagramUtil.DesktopClientStateAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.SetGuestModeRequest, Hpe.Service.V1.EmptyResponse>
            SetGuestMode = IpcMethodWith(new DatagramUtil.SetGuestModeRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// Naming is not uniform. Some fields drop the Request suffix of their message, such as
        /// LaunchGame, while others keep it, as here, so look up entries by message type rather
        /// than by guessing the field name.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.PcsSystemHealthRequest, Hpe.Service.V1.EmptyResponse>
            PcsSystemHealthRequest = IpcMethodWith(new DatagramUtil.PcsSystemHealthRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// PcsSystemHealthReport is its own request type with an EmptyResponse reply, not the reply
        /// of PcsSystemHealthRequest. The KiwiVmSystemHealth pair in the hpe_app group has the same
        /// shape.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.PcsSystemHealthReport, Hpe.Service.V1.EmptyResponse>
            PcsSystemHealthReport = IpcMethodWith(new DatagramUtil.PcsSystemHealthReportAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.PlayProtectScanRequest, Hpe.Service.V1.EmptyResponse>
            PlayProtectScanRequest = IpcMethodWith(new DatagramUtil.PlayProtectScanRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// PlayProtectScanResult is declared as a request type, so the scan request above and this
        /// result are two independent descriptors.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.PlayProtectScanResult, Hpe.Service.V1.EmptyResponse>
            PlayProtectScanResult = IpcMethodWith(new DatagramUtil.PlayProtectScanResultAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// The field drops the Request suffix that both the message and the accessor carry.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.CompactGuestProcessesMemoryRequest, Hpe.Service.V1.EmptyResponse>
            CompactGuestProcessesMemory = IpcMethodWith(new DatagramUtil.CompactGuestProcessesMemoryRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.LaunchAdvancedSettingsRequest, Hpe.Service.V1.EmptyResponse>
            LaunchAdvancedSettings = IpcMethodWith(new DatagramUtil.LaunchAdvancedSettingsRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.ConfirmAccountSwitchRequest, Hpe.Service.V1.EmptyResponse>
            ConfirmAccountSwitch = IpcMethodWith(new DatagramUtil.ConfirmAccountSwitchRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.OpenPostGameSurveyRequest, Hpe.Service.V1.EmptyResponse>
            OpenPostGameSurvey = IpcMethodWith(new DatagramUtil.OpenPostGameSurveyRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.ProcessPurchaseCompletionRequest, Hpe.Service.V1.EmptyResponse>
            ProcessPurchaseCompletion = IpcMethodWith(new DatagramUtil.ProcessPurchaseCompletionRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// ResetAdId and ResetAdIdResult form another request and result pair of independent
        /// descriptors. The result message never appears as a response type argument in this table.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.ResetAdIdRequest, Hpe.Service.V1.EmptyResponse>
            ResetAdId = IpcMethodWith(new DatagramUtil.ResetAdIdRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.ResetAdIdResult, Hpe.Service.V1.EmptyResponse>
            ResetAdIdResult = IpcMethodWith(new DatagramUtil.ResetAdIdResultAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// The ResetPurchaseAuthSettings request and result follow the same split, with each
        /// message in the request slot of its own entry.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.ResetPurchaseAuthSettingsRequest, Hpe.Service.V1.EmptyResponse>
            ResetPurchaseAuthSettings = IpcMethodWith(new DatagramUtil.ResetPurchaseAuthSettingsRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.ResetPurchaseAuthSettingsResult, Hpe.Service.V1.EmptyResponse>
            ResetPurchaseAuthSettingsResult = IpcMethodWith(new DatagramUtil.ResetPurchaseAuthSettingsResultAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// GuestNavigateRequest and ClientNavigateRequest are different types, so the two navigate
        /// entries can't be exchanged.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.GuestNavigateRequest, Hpe.Service.V1.EmptyResponse>
           GuestNavigate = IpcMethodWith(new DatagramUtil.GuestNavigateRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// SetAndroidDisplay and ChangeAndroidResolution carry separate messages, each read by its
        /// own accessor.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.SetAndroidDisplayRequest, Hpe.Service.V1.EmptyResponse>
            SetAndroidDisplay = IpcMethodWith(new DatagramUtil.SetAndroidDisplayRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.ChangeAndroidResolutionRequest, Hpe.Service.V1.EmptyResponse>
            ChangeAndroidResolution = IpcMethodWith(new DatagramUtil.ChangeAndroidResolutionRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// SetMouseInputMode is a separate message from GuestUseKiwiMouseRequest further down.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.SetMouseInputModeRequest, Hpe.Service.V1.EmptyResponse>
            SetMouseInputMode = IpcMethodWith(new DatagramUtil.SetMouseInputModeRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.LaunchOssLicensePageRequest, Hpe.Service.V1.EmptyResponse>
            LaunchOssLicensePage = IpcMethodWith(new DatagramUtil.LaunchOssLicensePageRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// The message is WindowSettingsState, but the accessor adds a Request suffix,
        /// WindowSettingsStateRequestAccessor, so accessor names can't always be derived from
        /// message names.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.WindowSettingsState, Hpe.Service.V1.EmptyResponse>
            WindowSettingsState = IpcMethodWith(new DatagramUtil.WindowSettingsStateRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// SetAudioStateRequest and the later ChangeVolumeControlRequest are distinct message types
        /// with their own accessors.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.SetAudioStateRequest, Hpe.Service.V1.EmptyResponse>
            SetAudioStateRequest = IpcMethodWith(new DatagramUtil.SetAudioStateRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        // hpe_overlay

        public static readonly IpcMethod<Hpe.Service.V1.ShowOverlaySubpageRequest, Hpe.Service.V1.EmptyResponse>
            ShowOverlaySubpage = IpcMethodWith(new DatagramUtil.ShowOverlaySubpageRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// The overlay group holds four entries, and all of them reply with EmptyResponse. Three of
        /// the field names here keep the Request suffix.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.SetOverlayStateRequest, Hpe.Service.V1.EmptyResponse>
            SetOverlayStateRequest = IpcMethodWith(new DatagramUtil.SetOverlayStateRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.SessionInvariantsRequest, Hpe.Service.V1.EmptyResponse>
            SessionInvariantsRequest = IpcMethodWith(new DatagramUtil.SessionInvariantsRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// GlobalStateRequest and SessionInvariantsRequest are the only two overlay messages that
        /// are not named after the overlay itself.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.GlobalStateRequest, Hpe.Service.V1.EmptyResponse>
           GlobalStateRequest = IpcMethodWith(new DatagramUtil.GlobalStateRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        // hpe_app

        public static readonly IpcMethod<Hpe.Service.V1.SuspendVmRequest, Hpe.Service.V1.EmptyResponse>
            SuspendVm = IpcMethodWith(new DatagramUtil.SuspendVmRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// ResumeVm and SuspendVm are separate message types, each with its own accessor.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.ResumeVmRequest, Hpe.Service.V1.EmptyResponse>
            ResumeVm = IpcMethodWith(new DatagramUtil.ResumeVmRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.SetAuthTokenRequest, Hpe.Service.V1.EmptyResponse>
            SetAuthToken = IpcMethodWith(new DatagramUtil.SetAuthTokenRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// The ForegroundingPermission request and its result are two separate entries.
        /// AllowForegroundWindow further down is a third, unrelated message.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.ForegroundingPermissionRequest, Hpe.Service.V1.EmptyResponse>
            ForegroundingPermissionRequest = IpcMethodWith(new DatagramUtil.ForegroundingPermissionRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.ForegroundingPermissionResult, Hpe.Service.V1.EmptyResponse>
            ForegroundingPermissionResult = IpcMethodWith(new DatagramUtil.ForegroundingPermissionResultAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// GuestTraceResult is declared here in the hpe_app group, while GuestTraceRequest comes
        /// near the end of the class. Placement doesn't matter for lookup, because fields are
        /// reached by name.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.GuestTraceResult, Hpe.Service.V1.EmptyResponse>
            GuestTraceResult = IpcMethodWith(new DatagramUtil.GuestTraceResultAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// The field is UploadCrashReport, while the message and accessor are CrashReportRequest.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.CrashReportRequest, Hpe.Service.V1.EmptyResponse>
            UploadCrashReport = IpcMethodWith(new DatagramUtil.CrashReportRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.ConfigureHypervisorRequest, Hpe.Service.V1.EmptyResponse>
            ConfigureHypervisor = IpcMethodWith(new DatagramUtil.ConfigureHypervisorRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.KiwiVmSystemHealthRequest, Hpe.Service.V1.EmptyResponse>
            KiwiVmSystemHealthRequest = IpcMethodWith(new DatagramUtil.KiwiVmSystemHealthRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// KiwiVmSystemHealthReport is a request type of its own, not the reply of
        /// KiwiVmSystemHealthRequest above.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.KiwiVmSystemHealthReport, Hpe.Service.V1.EmptyResponse>
            KiwiVmSystemHealthReport = IpcMethodWith(new DatagramUtil.KiwiVmSystemHealthReportAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.LaunchSettingsRequest, Hpe.Service.V1.EmptyResponse>
            LaunchSettings = IpcMethodWith(new DatagramUtil.LaunchSettingsRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// CollectMiniBugReportRequest, CancelMiniBugReportCollectionRequest and
        /// MiniBugReportResult are three independent entries, each replying with EmptyResponse.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.CollectMiniBugReportRequest, Hpe.Service.V1.EmptyResponse>
           CollectMiniBugReportRequest = IpcMethodWith(new DatagramUtil.CollectMiniBugReportRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.CancelMiniBugReportCollectionRequest, Hpe.Service.V1.EmptyResponse>
            CancelMiniBugReportCollectionRequest = IpcMethodWith(new DatagramUtil.CancelMiniBugReportCollectionRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.MiniBugReportResult, Hpe.Service.V1.EmptyResponse>
            MiniBugReportResult = IpcMethodWith(new DatagramUtil.MiniBugReportResultAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.ShowAboutBoxRequest, Hpe.Service.V1.EmptyResponse>
            ShowAboutBox = IpcMethodWith(new DatagramUtil.ShowAboutBoxRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.ChangeVolumeControlRequest, Hpe.Service.V1.EmptyResponse>
            ChangeVolumeControlRequest = IpcMethodWith(new DatagramUtil.ChangeVolumeControlRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// SetTombstoneProtoStateRequest keeps its Request suffix in the field name, following the
        /// same pattern as ChangeVolumeControlRequest above.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.SetTombstoneProtoStateRequest, Hpe.Service.V1.EmptyResponse>
            SetTombstoneProtoStateRequest = IpcMethodWith(new DatagramUtil.SetTombstoneProtoStateRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.InAppPurchaseHintRequest, Hpe.Service.V1.EmptyResponse>
            InAppPurchaseHintRequest = IpcMethodWith(new DatagramUtil.InAppPurchaseHintRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.CreateShortcutsRequest, Hpe.Service.V1.EmptyResponse>
           CreateShortcuts = IpcMethodWith(new DatagramUtil.CreateShortcutsRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.AllowForegroundWindowRequest, Hpe.Service.V1.EmptyResponse>
            AllowForegroundWindow = IpcMethodWith(new DatagramUtil.AllowForegroundWindowRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// SleepVm and SnapshotVm each appear twice, once with a Request message and once with a
        /// Response message. All four are request types answered by EmptyResponse.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.SleepVmRequest, Hpe.Service.V1.EmptyResponse>
            SleepVmRequest = IpcMethodWith(new DatagramUtil.SleepVmRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.SleepVmResponse, Hpe.Service.V1.EmptyResponse>
            SleepVmResponse = IpcMethodWith(new DatagramUtil.SleepVmResponseAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.SnapshotVmRequest, Hpe.Service.V1.EmptyResponse>
            SnapshotVmRequest = IpcMethodWith(new DatagramUtil.SnapshotVmRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.SnapshotVmResponse, Hpe.Service.V1.EmptyResponse>
            SnapshotVmResponse = IpcMethodWith(new DatagramUtil.SnapshotVmResponseAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// KillVmRequest is its own message type, separate from SuspendVm and SleepVmRequest.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.KillVmRequest, Hpe.Service.V1.EmptyResponse>
            KillVmRequest = IpcMethodWith(new DatagramUtil.KillVmRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// AndroidNotificationRequest and AndroidNotificationAction are two distinct message types
        /// in separate entries.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.AndroidNotificationRequest, Hpe.Service.V1.EmptyResponse>
            AndroidNotificationRequest = IpcMethodWith(new DatagramUtil.AndroidNotificationRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.AndroidNotificationAction, Hpe.Service.V1.EmptyResponse>
            AndroidNotificationAction = IpcMethodWith(new DatagramUtil.AndroidNotificationActionAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.SetContinuationDeepLinkRequest, Hpe.Service.V1.EmptyResponse>
            SetContinuationDeepLink = IpcMethodWith(new DatagramUtil.SetContinuationDeepLinkRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// Creating, removing and clearing an Android user each have a request entry here and a
        /// matching Result entry below, and all six reply with EmptyResponse.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.CreateAndroidUserRequest, Hpe.Service.V1.EmptyResponse>
            CreateAndroidUser = IpcMethodWith(new DatagramUtil.CreateAndroidUserRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.RemoveAndroidUserRequest, Hpe.Service.V1.EmptyResponse>
            RemoveAndroidUser = IpcMethodWith(new DatagramUtil.RemoveAndroidUserRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.ClearAndroidUserRequest, Hpe.Service.V1.EmptyResponse>
            ClearAndroidUser = IpcMethodWith(new DatagramUtil.ClearAndroidUserRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// Each of the three Result messages sits in the request slot of its own entry rather than
        /// serving as the reply type of its request.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.CreateAndroidUserResult, Hpe.Service.V1.EmptyResponse>
            CreateAndroidUserResult = IpcMethodWith(new DatagramUtil.CreateAndroidUserResultAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.RemoveAndroidUserResult, Hpe.Service.V1.EmptyResponse>
            RemoveAndroidUserResult = IpcMethodWith(new DatagramUtil.RemoveAndroidUserResultAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.ClearAndroidUserResult, Hpe.Service.V1.EmptyResponse>
            ClearAndroidUserResult = IpcMethodWith(new DatagramUtil.ClearAndroidUserResultAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// Windows and Android clipboard updates use separate message types:
        /// UpdateWindowsClipboardRequest here and UpdateAndroidClipboardRequest further down.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.UpdateWindowsClipboardRequest, Hpe.Service.V1.EmptyResponse>
            UpdateWindowsClipboardRequest = IpcMethodWith(new DatagramUtil.UpdateWindowsClipboardRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// ChangeNotificationSettings and UpdateNotificationSettings are distinct message types
        /// despite their similar names, and each has its own accessor.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.ChangeNotificationSettingsRequest, Hpe.Service.V1.EmptyResponse>
            ChangeNotificationSettings = IpcMethodWith(new DatagramUtil.ChangeNotificationSettingsRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.UpdateNotificationSettingsRequest, Hpe.Service.V1.EmptyResponse>
            UpdateNotificationSettings = IpcMethodWith(new DatagramUtil.UpdateNotificationSettingsRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// UpdateInstallLocationInfo and GetInstallLocationInfo each bind their own request type.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.UpdateInstallLocationInfoRequest, Hpe.Service.V1.EmptyResponse>
            UpdateInstallLocationInfo = IpcMethodWith(new DatagramUtil.UpdateInstallLocationInfoRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.RefreshWindowsNotificationSettingRequest, Hpe.Service.V1.EmptyResponse>
            RefreshWindowsNotificationSetting = IpcMethodWith(new DatagramUtil.RefreshWindowsNotificationSettingRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// Despite the Get prefix, the reply type is EmptyResponse, the same as for the one-way
        /// entries.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.GetInstallLocationInfoRequest, Hpe.Service.V1.EmptyResponse>
            GetInstallLocationInfo = IpcMethodWith(new DatagramUtil.GetInstallLocationInfoRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.UpdateAndroidClipboardRequest, Hpe.Service.V1.EmptyResponse>
            UpdateAndroidClipboardRequest = IpcMethodWith(new DatagramUtil.UpdateAndroidClipboardRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.GuestTraceRequest, Hpe.Service.V1.EmptyResponse>
            GuestTraceRequest = IpcMethodWith(new DatagramUtil.GuestTraceRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.SetGuestVsyncRequest, Hpe.Service.V1.EmptyResponse>
            SetGuestVsyncRequest = IpcMethodWith(new DatagramUtil.SetGuestVsyncRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.ChangeCursorRequest, Hpe.Service.V1.EmptyResponse>
            ChangeCursorRequest = IpcMethodWith(new DatagramUtil.ChangeCursorRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// UpdateSidebarStateRequest, ProcessSidebarUserAction and ToggleSidebarVisibility are
        /// three separate sidebar messages; only the first keeps Request in its field name.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.UpdateSidebarStateRequest, Hpe.Service.V1.EmptyResponse>
            UpdateSidebarStateRequest = IpcMethodWith(new DatagramUtil.UpdateSidebarStateRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.ProcessSidebarUserActionRequest, Hpe.Service.V1.EmptyResponse>
            ProcessSidebarUserAction = IpcMethodWith(new DatagramUtil.ProcessSidebarUserActionRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.UpdateProfileInfoRequest, Hpe.Service.V1.EmptyResponse>
            UpdateProfileInfoRequest = IpcMethodWith(new DatagramUtil.UpdateProfileInfoRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.ToggleSidebarVisibilityRequest, Hpe.Service.V1.EmptyResponse>
            ToggleSidebarVisibility = IpcMethodWith(new DatagramUtil.ToggleSidebarVisibilityRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.GuestUseKiwiMouseRequest, Hpe.Service.V1.EmptyResponse>
            GuestUseKiwiMouseRequest = IpcMethodWith(new DatagramUtil.GuestUseKiwiMouseRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// SecureEnvState carries a state message, while the config entry below has a field,
        /// message and accessor that each use a different name.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.SecureEnvState, Hpe.Service.V1.EmptyResponse>
            SecureEnvState = IpcMethodWith(new DatagramUtil.SecureEnvStateAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// The field and accessor are named SecureEnvConfigRequest, but the message type is
        /// SetSecureEnvConfigRequest.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.SetSecureEnvConfigRequest, Hpe.Service.V1.EmptyResponse>
            SecureEnvConfigRequest = IpcMethodWith(new DatagramUtil.SecureEnvConfigRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// The field drops the Request suffix of SharpeningFilterRequest.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.SharpeningFilterRequest, Hpe.Service.V1.EmptyResponse>
            SharpeningFilter = IpcMethodWith(new DatagramUtil.SharpeningFilterRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.UpdateDeveloperModeRequest, Hpe.Service.V1.EmptyResponse>
           UpdateDeveloperMode = IpcMethodWith(new DatagramUtil.UpdateDeveloperModeRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        public static readonly IpcMethod<Hpe.Service.V1.StartEmulatorInstallRequest, Hpe.Service.V1.EmptyResponse>
           StartEmulatorInstall = IpcMethodWith(new DatagramUtil.StartEmulatorInstallRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// FilePickerRequest keeps its suffix in the field name, while its counterpart below is
        /// renamed.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.FilePickerRequest, Hpe.Service.V1.EmptyResponse>
           FilePickerRequest = IpcMethodWith(new DatagramUtil.FilePickerRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// The field is FilePickerResult, but the message and accessor are FilePickerResponse, and
        /// that message is a request type here.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.FilePickerResponse, Hpe.Service.V1.EmptyResponse>
           FilePickerResult = IpcMethodWith(new DatagramUtil.FilePickerResponseAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// A new entry has the same shape as the others: declare the closed IpcMethod type, then
        /// pass a matching request accessor together with EmptyResponseAccessor, or a dedicated
        /// response accessor as RemoveGuestDisplay does.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.PrepareFileForAndroidRequest, Hpe.Service.V1.EmptyResponse>
           PrepareFileForAndroidRequest = IpcMethodWith(new DatagramUtil.PrepareFileForAndroidRequestAccessor(), new DatagramUtil.EmptyResponseAccessor());

        /// <summary>
        /// As with the file picker, the field is PrepareFileForAndroidResult, while the message and
        /// accessor use PrepareFileForAndroidResponse.
        /// </summary>
        public static readonly IpcMethod<Hpe.Service.V1.PrepareFileForAndroidResponse, Hpe.Service.V1.EmptyResponse>
           PrepareFileForAndroidResult = IpcMethodWith(new DatagramUtil.PrepareFileForAndroidResponseAccessor(), new DatagramUtil.EmptyResponseAccessor());
    }
}

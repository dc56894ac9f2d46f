/*
 * Turns IPC messages arriving from PCS into ordinary .NET events that the rest of the service can
 * subscribe to. The constructor builds a PcsCommController around the named-pipe service, the
 * session GUID, the shared PcsCommState observable, phenotype flags and a delayer. It then
 * registers one private handler per IPC method. When a message for that method is dispatched, the
 * handler wraps the proto, or a few of its fields, in an EventArgs subclass and raises the
 * matching public event. Each raise is given an error callback that logs failures under the
 * message type's name.
 */
using System;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Emulator;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Service.SystemSettings;
using Google.Hpe.Service.Util;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Ipc;
using Google.Play.Games.Logging;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Ipc;
using Google.Play.Games.Service.Phenotype;
using Google.Protobuf;

using IpcMethods = Google.Play.Games.Service.Ipc.IpcMethods;

namespace Google.Hpe.Service.KiwiEmulator.Pcs
{
    /// <summary>
    /// Also implements IPcsCommUnitTestInterface, which is why one handler has a public trigger
    /// method further down.
    /// </summary>
    public class PcsCommUnit : ScopeHosted, IPcsCommUnit, IPcsCommUnitTestInterface
    {
        /// <summary>
        /// Static so that the static GetErrorCallback can log without needing an instance.
        /// </summary>
        private static readonly Logger _log = Logger.ForEnclosingType();
        /// <summary>
        /// A single PcsCommState instance is created here and handed to the controller. This class
        /// never writes to it; it only exposes it read-only through ObservablePcsCommState.
        /// </summary>
        private readonly MutableProtoObservable<PcsCommState> _pcsCommState =
            new MutableProtoObservable<PcsCommState>(new PcsCommState(), null, true);

        /// <summary>
        /// Backs AndroidUserStateReceived. Unlike the other events, that one is stored here instead
        /// of in a compiler-generated event field.
        /// </summary>
        private readonly EventHandlerCollection<AndroidUserStateArgs> _androidUserStateReceivedHandlers;

        /// <summary>
        /// Owns the pipe traffic; every incoming message reaches this class only through the
        /// actions registered in the constructor.
        /// </summary>
        private readonly PcsCommController _pcsCommController;

        /// <summary>
        /// Step order matters: the handler collection, then the controller, then all action
        /// registrations, and only then the WhenActive chain. Consumers reach the controller only
        /// after its handler table is complete.
        /// </summary>
        public PcsCommUnit(
            INamedPipeService namedPipeService,
            ISystemSettingsModule settingsModule,
            IPhenotypeFlagsController phenotypeFlagsController,
            IDelayer delayer)
        {
            // Built before any registration, so OnAndroidUserState never sees a null collection.
            // Its error callback is labelled with AndroidUserState, the message type it carries.
            _androidUserStateReceivedHandlers =
                new EventHandlerCollection<AndroidUserStateArgs>(true, this, GetErrorCallback<AndroidUserState>());

            // The session GUID is read from settings once, here, and passed by value to the
            // controller.
            _pcsCommController = new PcsCommController(
                namedPipeService,
                settingsModule.SessionGuid,
                _pcsCommState,
                phenotypeFlagsController,
                delayer);

            // Each RegisterAction pairs an IpcMethods entry with a request proto type and a void
            // handler. Every registration declares EmptyResponse, so the handlers below return
            // nothing to the caller. To add a message, register it here and add a matching On…
            // method and event.
            _pcsCommController.RegisterAction<SetWindowModeRequest, EmptyResponse>(
                IpcMethods.SetWindowMode,
                OnWindowModeSetRequested);
            _pcsCommController.RegisterAction<ChangeAndroidResolutionRequest, EmptyResponse>(
                IpcMethods.ChangeAndroidResolution,
                OnAndroidResolutionChangeRequested);
            _pcsCommController.RegisterAction<GuestLogEventsRequest, EmptyResponse>(
                IpcMethods.GuestLogEvents,
                OnGuestLogEventsRequest);
            _pcsCommController.RegisterAction<UserExitGameRequest, EmptyResponse>(
                IpcMethods.UserExitGame,
                OnGameExitRequested);
            _pcsCommController.RegisterAction<ChangeUserSettingsRequest, EmptyResponse>(
                IpcMethods.ChangeUserSettings,
                OnUserSettingsChangeRequested);
            _pcsCommController.RegisterAction<PcsSystemHealthReport, EmptyResponse>(
                IpcMethods.PcsSystemHealthReport,
                OnPcsSystemHealthReportReceived);
            _pcsCommController.RegisterAction<PlayProtectScanResult, EmptyResponse>(
                IpcMethods.PlayProtectScanResult,
                OnPlayProtectScanResult);
            _pcsCommController.RegisterAction<SecuritySignal, EmptyResponse>(
                IpcMethods.SecuritySignal,
                OnSecuritySignalReceived);
            _pcsCommController.RegisterAction<GuestNavigateRequest, EmptyResponse>(
                IpcMethods.GuestNavigate,
                OnGuestNavigateRequested);
            _pcsCommController.RegisterAction<ResetPurchaseAuthSettingsResult, EmptyResponse>(
                IpcMethods.ResetPurchaseAuthSettingsResult,
                OnResetPurchaseAuthSettingsResultReceived);
            _pcsCommController.RegisterAction<ResetAdIdResult, EmptyResponse>(
                IpcMethods.ResetAdIdResult,
                OnResetAdIdResultReceived);
            _pcsCommController.RegisterAction<MiniBugReportResult, EmptyResponse>(
                IpcMethods.MiniBugReportResult,
                OnMiniBugReportResultReceived);
            _pcsCommController.RegisterAction<ChangeVolumeControlRequest, EmptyResponse>(
                IpcMethods.ChangeVolumeControlRequest,
                OnChangeVolumeControlRequested);
            _pcsCommController.RegisterAction<SetTombstoneProtoStateRequest, EmptyResponse>(
                IpcMethods.SetTombstoneProtoStateRequest,
                OnTombstoneProtoStateReceived);
            _pcsCommController.RegisterAction<InAppPurchaseHintRequest, EmptyResponse>(
                IpcMethods.InAppPurchaseHintRequest,
                OnInAppPurchaseHintRequested);
            _pcsCommController.RegisterAction<AndroidNotificationRequest, EmptyResponse>(
                IpcMethods.AndroidNotificationRequest,
                OnAndroidNotificationRequest);
            _pcsCommController.RegisterAction<CreateAndroidUserResult, EmptyResponse>(
                IpcMethods.CreateAndroidUserResult,
                OnCreateAndroidUserResultReceived);
            _pcsCommController.RegisterAction<RemoveAndroidUserResult, EmptyResponse>(
                IpcMethods.RemoveAndroidUserResult,
                OnRemoveAndroidUserResultReceived);
            _pcsCommController.RegisterAction<ClearAndroidUserResult, EmptyResponse>(
                IpcMethods.ClearAndroidUserResult,
                OnClearAndroidUserResultReceived);
            // This is the only registration whose handler raises through
            // _androidUserStateReceivedHandlers rather than a plain event.
            _pcsCommController.RegisterAction<AndroidUserState, EmptyResponse>(
                IpcMethods.AndroidUserState,
                OnAndroidUserState);
            _pcsCommController.RegisterAction<UpdateWindowsClipboardRequest, EmptyResponse>(
                IpcMethods.UpdateWindowsClipboardRequest,
                OnUpdateWindowsClipboardRequest);
            _pcsCommController.RegisterAction<ChangeCursorRequest, EmptyResponse>(
                IpcMethods.ChangeCursorRequest,
                OnChangeCursorRequest);
            _pcsCommController.RegisterAction<GuestTraceResult, EmptyResponse>(
                IpcMethods.GuestTraceResult,
                OnGuestTraceResultReceived);
            _pcsCommController.RegisterAction<ToggleSidebarVisibilityRequest, EmptyResponse>(
                IpcMethods.ToggleSidebarVisibility,
                OnToggleSidebarVisibility);
            _pcsCommController.RegisterAction<GuestUseKiwiMouseRequest, EmptyResponse>(
                IpcMethods.GuestUseKiwiMouseRequest,
                OnGuestUseKiwiMouseRequest);
            _pcsCommController.RegisterAction<FilePickerRequest, EmptyResponse>(
                IpcMethods.FilePickerRequest,
                OnFilePickerRequest);
            _pcsCommController.RegisterAction<PrepareFileForAndroidRequest, EmptyResponse>(
                IpcMethods.PrepareFileForAndroidRequest,
                OnPrepareFileForAndroidRequest);
            // LaunchPurchase is the last registration and the only handler that also writes an
            // info log before raising its event.
            _pcsCommController.RegisterAction<LaunchPurchaseRequest, EmptyResponse>(
                IpcMethods.LaunchPurchase,
                OnLaunchPurchaseRequested);

            // Placed after every RegisterAction call, so the controller it provides already
            // carries the full set of handlers.
            WhenActive()
                .JustProvide(_pcsCommController)
                .DisposeOnInvalidated();
        }

        /// <summary>
        /// Hands out the same controller instance that was built in the constructor, typed as its
        /// interface.
        /// </summary>
        public IPcsCommController PcsCommController => _pcsCommController;

        /// <summary>
        /// Callers can watch the state but cannot write it; updates come from whoever holds the
        /// mutable instance, here the controller.
        /// </summary>
        public IStateObservable<PcsCommState> ObservablePcsCommState => _pcsCommState.AsStateObservable;

        /// <summary>
        /// Field-like events: each one is raised only by its matching private On… handler, via
        /// TryInvoke with this class as sender.
        /// </summary>
        public event EventHandler<ChangeUserSettingsRequestArgs> UserSettingsChangeRequested;

        public event EventHandler<SetWindowModeRequestArgs> WindowModeSetRequested;

        public event EventHandler<ChangeAndroidResolutionRequestArgs> AndroidResolutionChangeRequested;

        public event EventHandler<GuestLogEventsRequestArgs> GuestLogEventsRequested;

        public event EventHandler<SetTombstoneProtoStateRequestArgs> TombstoneProtoStateReceived;

        public event EventHandler<UserExitGameRequestArgs> GameExitRequested;

        public event EventHandler<PcsSystemHealthReportArgs> PcsSystemHealthReportReceived;

        public event EventHandler<PlayProtectScanResultArgs> PlayProtectScanResultReceived;

        /// <summary>
        /// Fully qualified because SecuritySignalArgs lives in the Security.Signals namespace,
        /// which this file does not import.
        /// </summary>
        public event EventHandler<Google.Hpe.Service.Security.Signals.SecuritySignalArgs> SecuritySignalReceived;

        public event EventHandler<GuestNavigateRequestArgs> GuestNavigateRequested;

        public event EventHandler<ResetAdIdResultArgs> ResetAdIdResultReceived;

        public event EventHandler<ResetPurchaseAuthSettingsResultArgs> ResetPurchaseAuthSettingsResultReceived;

        public event EventHandler<MiniBugReportResultArgs> MiniBugReportResultReceived;

        public event EventHandler<ChangeVolumeControlRequestArgs> ChangeVolumeControlRequested;

        public event EventHandler<InAppPurchaseHintRequestArgs> InAppPurchaseHintRequested;

        public event EventHandler<AndroidNotificationRequestArgs> AndroidNotificationRequested;

        public event EventHandler<CreateAndroidUserResultArgs> CreateAndroidUserResultReceived;

        public event EventHandler<RemoveAndroidUserResultArgs> RemoveAndroidUserResultReceived;

        public event EventHandler<ClearAndroidUserResultArgs> ClearAndroidUserResultReceived;

        /// <summary>
        /// Custom accessors forward subscriptions to the collection. The collection was given this
        /// instance at construction, which is why Raise below is called without a sender.
        /// </summary>
        public event EventHandler<AndroidUserStateArgs> AndroidUserStateReceived
        {
            add => _androidUserStateReceivedHandlers.Add(value);
            remove => _androidUserStateReceivedHandlers.Remove(value);
        }

        public event EventHandler<UpdateWindowsClipboardRequestArgs> UpdateWindowsClipboardRequested;

        public event EventHandler<ChangeCursorRequestArgs> ChangeCursorRequested;

        public event EventHandler<GuestTraceResultArgs> GuestTraceResultReceived;

        public event EventHandler<ToggleSidebarVisibilityRequestArgs> ToggleSidebarVisibilityRequested;

        public event EventHandler<GuestUseKiwiMouseRequestArgs> GuestUseKiwiMouseRequested;

        public event EventHandler<FilePickerRequestArgs> FilePickerRequested;

        public event EventHandler<PrepareFileForAndroidRequestArgs> PrepareFileForAndroidRequested;

        public event EventHandler<LaunchPurchaseRequestArgs> LaunchPurchaseRequested;

        /// <summary>
        /// Typical handler: the whole proto becomes the payload of a new args object. The error
        /// callback is typed to the incoming message so any logged failure names it.
        /// </summary>
        private void OnUserSettingsChangeRequested(ChangeUserSettingsRequest request)
        {
            UserSettingsChangeRequested.TryInvoke(
                this,
                new ChangeUserSettingsRequestArgs(request),
                GetErrorCallback<ChangeUserSettingsRequest>());
        }

        /// <summary>
        /// Copies just two fields instead of the proto. For example, a request whose WindowMode is
        /// some mode M and whose GuestDisplayId is 2 yields args with Mode = M and DisplayId = 2.
        /// </summary>
        private void OnWindowModeSetRequested(SetWindowModeRequest request)
        {
            WindowModeSetRequested.TryInvoke(
                this, new SetWindowModeRequestArgs(request.WindowMode, request.GuestDisplayId), GetErrorCallback<SetWindowModeRequest>());
        }

        private void OnAndroidResolutionChangeRequested(ChangeAndroidResolutionRequest request)
        {
            AndroidResolutionChangeRequested.TryInvoke(
                this, new ChangeAndroidResolutionRequestArgs(request), GetErrorCallback<ChangeAndroidResolutionRequest>());
        }

        private void OnGuestLogEventsRequest(GuestLogEventsRequest request)
        {
            GuestLogEventsRequested.TryInvoke(
                this, new GuestLogEventsRequestArgs(request), GetErrorCallback<GuestLogEventsRequest>());
        }

        private void OnTombstoneProtoStateReceived(SetTombstoneProtoStateRequest request)
        {
            TombstoneProtoStateReceived.TryInvoke(
                this, new SetTombstoneProtoStateRequestArgs(request), GetErrorCallback<SetTombstoneProtoStateRequest>());
        }

        private void OnGameExitRequested(UserExitGameRequest request)
        {
            GameExitRequested.TryInvoke(
                this, new UserExitGameRequestArgs(request), GetErrorCallback<UserExitGameRequest>());
        }

        private void OnPcsSystemHealthReportReceived(PcsSystemHealthReport report)
        {
            PcsSystemHealthReportReceived.TryInvoke(
                this, new PcsSystemHealthReportArgs(report), GetErrorCallback<PcsSystemHealthReport>());
        }

        private void OnPlayProtectScanResult(PlayProtectScanResult result)
        {
            PlayProtectScanResultReceived.TryInvoke(
                this, new PlayProtectScanResultArgs(result), GetErrorCallback<PlayProtectScanResult>());
        }

        /// <summary>
        /// Tags every signal arriving on this path with Component.Android before raising, so
        /// subscribers can tell which component reported it.
        /// </summary>
        private void OnSecuritySignalReceived(SecuritySignal securitySignal)
        {
            SecuritySignalReceived.TryInvoke(
                this, new Security.Signals.SecuritySignalArgs(
                    Security.Signals.Component.Android, securitySignal),
                    GetErrorCallback<SecuritySignal>());
        }

        private void OnGuestNavigateRequested(GuestNavigateRequest request)
        {
            GuestNavigateRequested.TryInvoke(
                this, new GuestNavigateRequestArgs(request), GetErrorCallback<GuestNavigateRequest>());
        }

        private void OnResetAdIdResultReceived(ResetAdIdResult result)
        {
            ResetAdIdResultReceived.TryInvoke(
                this, new ResetAdIdResultArgs(result), GetErrorCallback<ResetAdIdResult>());
        }

        private void OnResetPurchaseAuthSettingsResultReceived(ResetPurchaseAuthSettingsResult result)
        {
            ResetPurchaseAuthSettingsResultReceived.TryInvoke(
                this, new ResetPurchaseAuthSettingsResultArgs(result), GetErrorCallback<ResetPurchaseAuthSettingsResult>());
        }

        private void OnMiniBugReportResultReceived(MiniBugReportResult result)
        {
            MiniBugReportResultReceived.TryInvoke(
                this, new MiniBugReportResultArgs(result), GetErrorCallback<MiniBugReportResult>());
        }

        private void OnChangeVolumeControlRequested(ChangeVolumeControlRequest request)
        {
            ChangeVolumeControlRequested.TryInvoke(
                this, new ChangeVolumeControlRequestArgs(request), GetErrorCallback<ChangeVolumeControlRequest>());
        }

        private void OnInAppPurchaseHintRequested(InAppPurchaseHintRequest request)
        {
            InAppPurchaseHintRequested.TryInvoke(
                this, new InAppPurchaseHintRequestArgs(request), GetErrorCallback<InAppPurchaseHintRequest>());
        }

        private void OnAndroidNotificationRequest(AndroidNotificationRequest request)
        {
            AndroidNotificationRequested.TryInvoke(
                this, new AndroidNotificationRequestArgs(request), GetErrorCallback<AndroidNotificationRequest>());
        }

        private void OnCreateAndroidUserResultReceived(CreateAndroidUserResult result)
        {
            CreateAndroidUserResultReceived.TryInvoke(
                this, new CreateAndroidUserResultArgs(result), GetErrorCallback<CreateAndroidUserResult>());
        }

        private void OnRemoveAndroidUserResultReceived(RemoveAndroidUserResult result)
        {
            RemoveAndroidUserResultReceived.TryInvoke(
                this, new RemoveAndroidUserResultArgs(result), GetErrorCallback<RemoveAndroidUserResult>());
        }

        private void OnClearAndroidUserResultReceived(ClearAndroidUserResult result)
        {
            ClearAndroidUserResultReceived.TryInvoke(
                this, new ClearAndroidUserResultArgs(result), GetErrorCallback<ClearAndroidUserResult>());
        }

        /// <summary>
        /// Raised through the collection instead of TryInvoke. Error handling comes from the
        /// callback supplied when the collection was built.
        /// </summary>
        private void OnAndroidUserState(AndroidUserState state)
        {
            _androidUserStateReceivedHandlers.Raise(new AndroidUserStateArgs(state));
        }

        private void OnUpdateWindowsClipboardRequest(UpdateWindowsClipboardRequest request)
        {
            UpdateWindowsClipboardRequested.TryInvoke(this, new UpdateWindowsClipboardRequestArgs(request), GetErrorCallback<UpdateWindowsClipboardRequest>());
        }

        // Exposed for testing
        public void TriggerChangeCursorRequest(ChangeCursorRequest request)
        {
            // Runs the same private handler used for the IPC path, so tests see exactly the args
            // and error logging that a real message would produce.
            OnChangeCursorRequest(request);
        }

        private void OnChangeCursorRequest(ChangeCursorRequest request)
        {
            ChangeCursorRequested.TryInvoke(this, new ChangeCursorRequestArgs(request), GetErrorCallback<ChangeCursorRequest>());
        }

        private void OnGuestTraceResultReceived(GuestTraceResult report)
        {
            GuestTraceResultReceived.TryInvoke(
                this, new GuestTraceResultArgs(report), GetErrorCallback<GuestTraceResult>());
        }

        private void OnToggleSidebarVisibility(ToggleSidebarVisibilityRequest request)
        {
            ToggleSidebarVisibilityRequested.TryInvoke(
                this, new ToggleSidebarVisibilityRequestArgs(request), GetErrorCallback<ToggleSidebarVisibilityRequest>());
        }

        private void OnGuestUseKiwiMouseRequest(GuestUseKiwiMouseRequest request)
        {
            // Only GuestDisplayId is forwarded; the rest of the request does not reach
            // subscribers.
            GuestUseKiwiMouseRequested.TryInvoke(
                this, new GuestUseKiwiMouseRequestArgs(request.GuestDisplayId), GetErrorCallback<GuestUseKiwiMouseRequest>());
        }

        private void OnFilePickerRequest(FilePickerRequest request)
        {
            FilePickerRequested.TryInvoke(
                this, new FilePickerRequestArgs(request), GetErrorCallback<FilePickerRequest>());
        }

        private void OnPrepareFileForAndroidRequest(PrepareFileForAndroidRequest request)
        {
            PrepareFileForAndroidRequested.TryInvoke(
                this, new PrepareFileForAndroidRequestArgs(request), GetErrorCallback<PrepareFileForAndroidRequest>());
        }

        private void OnLaunchPurchaseRequested(LaunchPurchaseRequest request)
        {
            // The interpolation renders the whole request, so every field of each purchase request
            // appears in the info log before subscribers run.
            _log.Info($"PcsCommUnit received LaunchPurchaseRequest from PCS: {request}");

            LaunchPurchaseRequested.TryInvoke(
                this, new LaunchPurchaseRequestArgs(request), GetErrorCallback<LaunchPurchaseRequest>());
        }

        /// <summary>
        /// Builds a fresh delegate on each call. T is constrained to a protobuf IMessage class so
        /// that Namer.Name&lt;T&gt;() can label the log line with the message type.
        /// </summary>
        private static Action<Exception> GetErrorCallback<T>() where T : class, IMessage =>
            (e) =>
            {
                // Logs only and does not rethrow. A failing subscriber therefore ends up as an
                // error log line for the message type that triggered it.
                _log.Error($"error while processing {Namer.Name<T>()}: {e}");
            };
    }
}

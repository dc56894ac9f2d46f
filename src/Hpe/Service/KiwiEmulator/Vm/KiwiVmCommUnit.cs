/*
 * Receives IPC messages from the VM through a newly created message named pipe and passes them on
 * as .NET events. The constructor wraps the pipe in a MessagePipeConnection and a
 * KiwiVmCommController that shares the observable comm state. It then registers one handler per
 * IPC method. Each handler wraps the proto message in event args and raises the matching event
 * with an error callback that logs the message type. Display-state events go instead through a
 * handler collection with its own callback. PipeName exposes the created pipe's name.
 */
using System;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Util;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Ipc;
using Google.Play.Games.Logging;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Ipc;

using System.Collections.Generic;
using Google.Hpe.Service.Security.Signals;

namespace Google.Hpe.Service.KiwiEmulator.Vm
{
    public sealed class KiwiVmCommUnit : ScopeHosted, IKiwiVmCommUnitTestInterface, IKiwiVmCommUnit
    {
        private static readonly Logger _log = Logger.ForEnclosingType();
        /// <summary>
        /// Handlers registered in the constructor are attached to this controller, which also
        /// receives the shared comm state.
        /// </summary>
        private readonly KiwiVmCommController _kiwiVmCommController;
        /// <summary>
        /// The comm state is shared with the controller and exposed read-only through
        /// ObservableKiwiVmCommState.
        /// </summary>
        private readonly MutableProtoObservable<KiwiVmCommState> _kiwiVmCommState;
        /// <summary>
        /// Backs KiwiVmDisplayStateReceived. It is raised through Raise rather than TryInvoke, and
        /// its error callback is built once from an empty KiwiVmDisplayState, so logged errors name
        /// that message type.
        /// </summary>
        private readonly EventHandlerCollection<KiwiVmDisplayStateReceivedArgs> _kiwiVmDisplayStateReceivedHandlers;
        public IKiwiVmCommController Controller => _kiwiVmCommController;
        public IStateObservable<KiwiVmCommState> ObservableKiwiVmCommState => _kiwiVmCommState.AsStateObservable;

        public event EventHandler<UserExitGameFromVmRequestArgs> GameExitRequested;

        public event EventHandler<SleepVmResponse> SleepVmResponseReceived;

        public event EventHandler<SnapshotVmResponse> SnapshotVmResponseReceived;
        public event EventHandler<SecurityTriggerArgs> SecurityTriggerReceived;
        public event EventHandler<SecuritySignalArgs> SecuritySignalReceived;
        public event EventHandler<ForegroundingPermissionReceivedArgs> ForegroundingPermissionReceived;
        public event EventHandler<KiwiVmSystemHealthReportArgs> KiwiVmSystemHealthReportReceived;
        public event EventHandler<AddGuestDisplayResponseArgs> AddGuestDisplayResponseReceived;
        /// <summary>
        /// Explicit add and remove send subscriptions into the handler collection instead of a
        /// delegate field.
        /// </summary>
        public event EventHandler<KiwiVmDisplayStateReceivedArgs> KiwiVmDisplayStateReceived
        {
            add => _kiwiVmDisplayStateReceivedHandlers.Add(value);
            remove => _kiwiVmDisplayStateReceivedHandlers.Remove(value);
        }
        public string PipeName { get; }
        public event EventHandler<ProcessSidebarUserActionRequestArgs> ProcessSidebarUserActionRequested;


        public KiwiVmCommUnit(INamedPipeService namedPipeService) : base(null)
        {
            // The state must exist before the controller is created, since the controller takes
            // it.
            _kiwiVmCommState = new MutableProtoObservable<KiwiVmCommState>(new KiwiVmCommState());
            _kiwiVmDisplayStateReceivedHandlers = new EventHandlerCollection<KiwiVmDisplayStateReceivedArgs>(true, this, GetErrorCallback(new KiwiVmDisplayState()));

            // The name of this pipe is stored in PipeName before the connection wraps it.
            IMessageNamedPipe fromTaiNamedPipe = namedPipeService.CreateMessageNamedPipe();
            PipeName = fromTaiNamedPipe.PipeName;
            var connection = new MessagePipeConnection(fromTaiNamedPipe, "KiwiVmConnection");
            _kiwiVmCommController = new KiwiVmCommController(connection, _kiwiVmCommState);

            // Each registration pairs an IPC method with a request type and a handler; every reply
            // type is EmptyResponse.
            _kiwiVmCommController.RegisterAction<UserExitGameFromVmRequest, EmptyResponse>(IpcMethods.UserExitGameFromVm, OnGameExitRequested);
            _kiwiVmCommController.RegisterAction<SecurityTrigger, EmptyResponse>(IpcMethods.SecurityTrigger, OnSecurityTrigger);
            _kiwiVmCommController.RegisterAction<SecuritySignal, EmptyResponse>(IpcMethods.SecuritySignal, OnSecuritySignal);
            _kiwiVmCommController.RegisterAction<ForegroundingPermissionResult, EmptyResponse>(IpcMethods.ForegroundingPermissionResult, OnForegroundingPermissionReceived);
            _kiwiVmCommController.RegisterAction<KiwiVmSystemHealthReport, EmptyResponse>(IpcMethods.KiwiVmSystemHealthReport, OnKiwiVmSystemHealthReportReceived);
            _kiwiVmCommController.RegisterAction<SleepVmResponse, EmptyResponse>(IpcMethods.SleepVmResponse, OnReceivedSleepVmResponse);
            _kiwiVmCommController.RegisterAction<SnapshotVmResponse, EmptyResponse>(IpcMethods.SnapshotVmResponse, OnReceivedSnapshotVmResponse);
            _kiwiVmCommController.RegisterAction<AddGuestDisplayResponse, EmptyResponse>(IpcMethods.AddGuestDisplayResponse, OnAddGuestDisplayResponse);
            _kiwiVmCommController.RegisterAction<KiwiVmDisplayState, EmptyResponse>(IpcMethods.KiwiVmDisplayState, OnKiwiVmDisplayStateReceived);
            _kiwiVmCommController.RegisterAction<ProcessSidebarUserActionRequest, EmptyResponse>(IpcMethods.ProcessSidebarUserAction, OnProcessSidebarUserActionRequested);

            // Ties the controller to this unit's active scope: it is provided through WhenActive
            // and disposed on invalidation.
            WhenActive()
                .JustProvide(_kiwiVmCommController)
                .DisposeOnInvalidated();

        }

        /// <summary>
        /// Handlers build event args from the message and raise the event through TryInvoke with a
        /// logging error callback.
        /// </summary>
        private void OnGameExitRequested(UserExitGameFromVmRequest request)
        {
            GameExitRequested.TryInvoke(this, new UserExitGameFromVmRequestArgs(request), GetErrorCallback(request));
        }

        private void OnSecurityTrigger(SecurityTrigger request)
        {
            SecurityTriggerReceived.TryInvoke(this, new SecurityTriggerArgs(request), GetErrorCallback(request));
        }

        private void OnSecuritySignal(SecuritySignal request)
        {
            // Signals from this pipe are tagged with the Emulator component.
            SecuritySignalReceived.TryInvoke(
                this,
                new SecuritySignalArgs(Security.Signals.Component.Emulator, request), GetErrorCallback(request));
        }

        private void OnForegroundingPermissionReceived(ForegroundingPermissionResult result)
        {
            ForegroundingPermissionReceived.TryInvoke(this, new ForegroundingPermissionReceivedArgs(result), GetErrorCallback(result));
        }

        private void OnKiwiVmSystemHealthReportReceived(KiwiVmSystemHealthReport report)
        {
            KiwiVmSystemHealthReportReceived.TryInvoke(this, new KiwiVmSystemHealthReportArgs(report), GetErrorCallback(report));
        }

        private void OnReceivedSleepVmResponse(SleepVmResponse resp)
        {
            // Sleep and snapshot responses are passed as the event argument directly, without a
            // wrapper type.
            SleepVmResponseReceived.TryInvoke(this, resp, GetErrorCallback(resp));
        }

        private void OnReceivedSnapshotVmResponse(SnapshotVmResponse resp)
        {
            SnapshotVmResponseReceived.TryInvoke(this, resp, GetErrorCallback(resp));
        }

        private void OnAddGuestDisplayResponse(AddGuestDisplayResponse resp)
        {
            AddGuestDisplayResponseReceived.TryInvoke(this, new AddGuestDisplayResponseArgs(resp), GetErrorCallback(resp));
        }

        private void OnKiwiVmDisplayStateReceived(KiwiVmDisplayState state)
        {
            _kiwiVmDisplayStateReceivedHandlers.Raise(new KiwiVmDisplayStateReceivedArgs(state));
        }

        private void OnProcessSidebarUserActionRequested(ProcessSidebarUserActionRequest request)
        {
            ProcessSidebarUserActionRequested.TryInvoke(this, new ProcessSidebarUserActionRequestArgs(request), GetErrorCallback(request));
        }

        /// <summary>
        /// Raises the sidebar event without any message from the pipe, using plain Invoke, so a
        /// subscriber's exception reaches the caller.
        /// </summary>
        public void TriggerProcessSidebarUserActionRequested(ProcessSidebarUserActionRequestArgs args)
        {
            ProcessSidebarUserActionRequested?.Invoke(this, args);
        }

        /// <summary>
        /// The message is captured only for its descriptor name, e.g. a failing sleep handler logs
        /// "error while processing SleepVmResponse: " followed by the exception.
        /// </summary>
        private Action<Exception> GetErrorCallback(Google.Protobuf.IMessage message)
        {
            return e =>
                    _log.Error($"error while processing {message.Descriptor.Name}: {e}");
        }
    }

    public sealed class KiwiVmSystemHealthReportArgs : EventArgs
    {
        public KiwiVmSystemHealthReportArgs(KiwiVmSystemHealthReport report)
        {
            // A null report is rejected here, so Report is never null.
            Report = Require.NotNull(report);
        }

        public KiwiVmSystemHealthReport Report { get; }
    }
}

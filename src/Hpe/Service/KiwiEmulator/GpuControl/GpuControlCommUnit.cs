/*
 * Exchanges single-byte requests and replies with a GPU control daemon over a message named pipe
 * named from a guid and vsock port 50100, and publishes progress through an observable state.
 * StartListening opens the pipe in the background. A failed open records Failed in the state, and
 * a successful one records GuestDaemonConnected. SuspendAsync and ResumeAsync each write one
 * request byte and then treat the next byte read as the reply to that request. The pipe connection
 * is provided to this unit's active scope and disposed when that scope is invalidated.
 */
using Google.Hpe.Scoping;
using Google.Hpe.Service.Ipc;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Ipc;
using Google.Play.Games.Logging;
using Google.Play.Games.Observables;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Hpe.Service.KiwiEmulator.GpuControl
{
    /*
     * Gpu control communication unit.
     */
    public class GpuControlCommUnit : ScopeHosted, IGpuControlCommUnit, IGpuControlCommController
    {
        private static readonly Logger _log = Logger.ForEnclosingType();


        /// <summary>
        /// Each request goes on the wire as its byte value, so Suspend is sent as 0 and Resume as
        /// 1.
        /// </summary>
        internal enum GpuControlRequest : sbyte
        {
            Suspend,
            Resume,
        }

        /// <summary>
        /// A reply byte is cast through sbyte to this enum, so 0 is Success and any other byte is
        /// handled by both callers as a non-success reply.
        /// </summary>
        internal enum GpuControlResponse : sbyte
        {
            Success,
            Failure
        }

        private readonly INamedPipeService _namedPipeService;

        private readonly MutableProtoObservable<GpuControlCommState> _gpuControlCommState;
        public IStateObservable<GpuControlCommState> ObservableGpuControlCommState => _gpuControlCommState.AsStateObservable;

        private readonly IMessageWireProtocol<byte> _protocol;

        private readonly MessagePipeConnection _pipeConnection;

        public GpuControlCommUnit(INamedPipeService namedPipeService, Guid guid)
        {
            _namedPipeService = Require.NotNull(namedPipeService);
            _protocol = new ByteWireProtocol();
            // For a guid G the pipe name becomes "G\vsock-50100"; any SystemException from
            // creating the pipe surfaces here as an IOException.
            _pipeConnection = new MessagePipeConnection(CreateNamedPipe(Port, guid: guid), "GpuControlConnection");
            _gpuControlCommState = new MutableProtoObservable<GpuControlCommState>(new GpuControlCommState());
            WhenActive()
                .JustProvide(_pipeConnection)
                .DisposeOnInvalidated();
        }

        public int Port { get { return 50100; } }

        public bool Connected => _pipeConnection.Connected;

        public IGpuControlCommController Controller => this;

        private IMessageNamedPipe CreateNamedPipe(int port, Guid guid)
        {
            try
            {
                return _namedPipeService.CreateMessageNamedPipe(
                    $"{guid.ToString()}\\vsock-{port}"
                );
            }
            catch (SystemException e)
            {
                throw new System.IO.IOException($"Unable to create Vsock pipe: {e.Message}");
            }
        }

        private async Task OpenAsync(TimeSpan timeout = default(TimeSpan))
        {
            // Attempt to connect to the GPU control pipe.
            try
            {
                await _pipeConnection.OpenAsync(timeout);
            }
            catch (System.IO.IOException e)
            {
                // An open failure is logged and recorded in the state but not rethrown, so callers
                // learn of it only through ObservableGpuControlCommState.
                _log.Error($"Failed to connect to GPU control: {e}");
                _gpuControlCommState.Mutate(state =>
                {
                    state.Failed = new GpuControlCommState.Types.Failed();
                    return true;
                });
                return;
            }

            _log.Info($"GPU control connected.");

            _gpuControlCommState.Mutate(state =>
            {
                state.GuestDaemonConnected = new GpuControlCommState.Types.GuestDaemonConnected();
                return true;
            });
        }

        /// <summary>
        /// The task from OpenAsync is not awaited, so this returns before the pipe is open and the
        /// outcome shows up only in the observable state.
        /// </summary>
        void IGpuControlCommController.StartListening()
        {
            // Launch the pipe opening in a thread.
            OpenAsync();
        }

        /**
         * Occurs during initialization. We expect the GPU to have nothing important running, but
         * we suspend it just to be cautious.
         */
        async Task<bool> IGpuControlCommController.SuspendAsync(CancellationToken token)
        {
            // Send request to suspend GPU.
            _log.Info($"Sending suspend request");
            await _protocol.WriteAsync(_pipeConnection, (byte)GpuControlRequest.Suspend, token);

            _log.Debug($"Reading suspend response");
            // If the daemon replies with byte 1, the value becomes Failure and the method returns
            // false.
            GpuControlResponse response = (GpuControlResponse)(sbyte)(await _protocol.ReadAsync(_pipeConnection, token));
            _log.Info($"Read suspend response: {response}");

            if (response != GpuControlResponse.Success)
            {
                return false;
            }

            return true;
        }

        /**
         * Occurs at exit, or if the emulator crashed.
         */
        async Task IGpuControlCommController.ResumeAsync(CancellationToken token)
        {
            // Send request to resume GPU.
            _log.Info($"Sending resume request");
            await _protocol.WriteAsync(_pipeConnection, (byte)GpuControlRequest.Resume, token);
            // ResumeRequested is published after the request is written but before the reply is
            // read, so observers can tell that a request was sent but has not yet been answered.
            _gpuControlCommState.Mutate(state =>
            {
                state.ResumeStatus = GpuControlCommState.Types.ResumeStatus.ResumeRequested;
                return true;
            });

            _log.Debug($"Reading resume response");
            byte responseByte = await _protocol.ReadAsync(_pipeConnection, token);
            GpuControlResponse response = (GpuControlResponse)(sbyte)(responseByte);
            _log.Info($"Read resume response: {response}");

            // Only a Success reply maps to ResumeSuccess; every other reply byte maps to
            // ResumeFailure.
            _gpuControlCommState.Mutate(state =>
            {
                state.ResumeStatus = response == GpuControlResponse.Success
                    ? GpuControlCommState.Types.ResumeStatus.ResumeSuccess
                    : GpuControlCommState.Types.ResumeStatus.ResumeFailure;
                return true;
            });
        }

    }
}

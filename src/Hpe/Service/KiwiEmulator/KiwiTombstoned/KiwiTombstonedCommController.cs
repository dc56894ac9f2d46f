/*
 * Maintains one vsock named-pipe connection to a guest daemon and turns each message it decodes
 * into a TombstoneReceived event. Activation builds the pipe from the guid and port and opens it.
 * The active phase then reads messages in a loop until the scope is invalidated. A disconnect
 * reported by the pipe invalidates the scope, and invalidation detaches the handler and disposes
 * the pipe, so each instance serves a single connection. The receive loop reads from the
 * _pipeConnection that ConnectAsync sets, so activation has to finish before the active phase
 * runs.
 */
using System;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Ipc;
using Google.Hpe.Utils;
using Google.Play.Games.Ipc;
using Google.Play.Games.Logging;

namespace Google.Hpe.Service.KiwiEmulator.KiwiTombstoned
{
    /// <summary>
    /// KiwiTombstonedCommController encapsulates
    /// all of the pipe connection establishment and the data transmission logic
    /// as a nested scope in the KiwiTombstonedCommUnit scope.
    /// </summary>
    internal sealed class KiwiTombstonedCommController : Scope, IKiwiTombstonedCommController
    {
        // Note that the port value chosen below may conflict with
        // other vsock named pipes clients.
        private static int Port => 50201;

        private static readonly Logger _log = Logger.ForEnclosingType();
        private readonly INamedPipeService _namedPipeService;
        private readonly IMessageWireProtocol<GuestTombstoneEvent> _protocol;
        /// <summary>
        /// Null until ConnectAsync creates it and null again after OnInvalidated, which is why
        /// OnInvalidated checks for null before cleaning up.
        /// </summary>
        private IMessageTransport _pipeConnection;
        private readonly Guid _guid;

        internal KiwiTombstonedCommController(INamedPipeService namedPipeService, Guid guid)
        {
            _guid = guid;
            _namedPipeService = namedPipeService;
            // Messages are GuestTombstoneEvent protos read through a big-endian size-prefixed
            // framing layer, and both layers log to the same logger.
            _protocol = new ProtoWireProtocol<GuestTombstoneEvent>(
                _log,
                new BigEndianSizePrefixedWireProtocol(_log),
                GuestTombstoneEvent.Parser);
        }

        public Scoped<IKiwiTombstonedCommController> AsScopedController { get; }

        public event EventHandler<TombstoneReceivedEventArgs> TombstoneReceived;

        private void CreateAndSubscribeToPipe()
        {
            var byteNamedPipe = CreateNamedPipe(Port, _guid);
            _pipeConnection = new MessagePipeConnection( byteNamedPipe, "KiwiTombstonedConnection");
            _pipeConnection.ConnectionStatusChanged += OnConnectionStatusChanged;
        }

        /// <summary>
        /// With port 50201 the pipe name becomes "&lt;guid&gt;\vsock-50201". Only SystemException
        /// failures are rewrapped, as an IpcException that carries the original message text but
        /// not the original exception.
        /// </summary>
        private IMessageNamedPipe CreateNamedPipe(int port, Guid guid)
        {
            try
            {
                // Pipe Creation and Client Connection logic is taken from VsockPcsConnection
                return _namedPipeService.CreateMessageNamedPipe(string.Format("{0}\\vsock-{1}", guid, port));
            }
            catch (SystemException e)
            {
                throw new IpcException("KiwiTombstoned unable to create Vsock pipe: " + e.Message);
            }
        }

        private async Task ConnectAsync()
        {
            _log.Info("Attempting to connect to guest daemon...");
            CreateAndSubscribeToPipe();
            // Going with no connection timeout for now.
            await _pipeConnection.OpenAsync();
            _log.Info("Connection to guest daemon successful");
        }

        private async Task StartReceivingAsync()
        {
            try
            {
                // Invalidation cancels InvalidationToken, so a pending read ends with
                // OperationCanceledException and the loop exits through the catch below. A null
                // read result is skipped rather than raised.
                while (!IsInvalidated)
                {
                    var proto = await _protocol.ReadAsync(_pipeConnection, InvalidationToken);
                    if (proto != null)
                    {
                        TombstoneReceived?.Invoke(this, new TombstoneReceivedEventArgs(proto));
                    }
                }
            }
            catch (IpcException e)
            {
                // IPC exceptions are expected when the connection closes.
                // We will handle this and invalidate the scope safely in OnConnectionStatusChanged
                _log.Warn($"IPC exception in receiving loop, connection likely lost: {e.Message}");
            }
            catch (OperationCanceledException)
            {
                // The operation is canceled when InvalidationToken signals.
                _log.Info("Receiving task was canceled.");
            }
        }

        private void OnConnectionStatusChanged(object sender, ConnectionStatusChangedEventArgs e)
        {
            // Only disconnects matter here. Invalidate leads to OnInvalidated disposing the pipe,
            // and in KiwiTombstonedCommUnit it leads to a new controller after a delay.
            if (!e.Connected)
            {
                _log.Warn("Pipe connection status changed to disconnected.");
                Invalidate();
            }
        }

        protected override async Task OnActivatingAsync()
        {
            await ConnectAsync();
        }

        protected override async Task OnActiveAsync()
        {
            await StartReceivingAsync();
        }

        protected override void OnInvalidated()
        {
            if (_pipeConnection == null)
            {
                return;
            }
            // Detaching before Dispose keeps this connection from calling Invalidate once it is
            // torn down.
            _pipeConnection.ConnectionStatusChanged -= OnConnectionStatusChanged;
            _pipeConnection.Dispose();
            _pipeConnection = null;
        }
    }
}

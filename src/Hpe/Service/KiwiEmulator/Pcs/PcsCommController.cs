/*
 * Runs one connection to the guest side and tracks its status in an observable PcsCommState. The
 * status moves from unset to Disconnected and then to Connected or Failed. StartListening records
 * the connection's ports and launches ConnectAsync, which opens the connection with a timeout. If
 * a connected link drops, OnConnectionStatusChanged sets Disconnected and calls ConnectAsync again
 * with a different failure reason. Each status update in this class bails out once Failed is set,
 * and a failure also invalidates the dispatcher. Requests and incoming receivers go through a
 * DatagramMessageDispatcher built over the same connection. Dispose swaps out the connection and
 * the dispatcher so later requests throw.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Service.Ipc;
using Google.Hpe.Service.KiwiEmulator.Utils;
using Google.Hpe.Service.Properties;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Ipc;
using Google.Play.Games.Logging;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Ipc;
using Google.Play.Games.Service.Phenotype;
using Google.Protobuf;

namespace Google.Hpe.Service.KiwiEmulator.Pcs
{
    internal class PcsCommController : IPcsCommControllerTestInterface, IPcsCommController, IDisposable
    {
        private static readonly Logger _log = Logger.ForEnclosingType();
        /// <summary>
        /// Shared observable status. It is written from StartListening, ConnectAsync, failure
        /// handling, connection events and incoming PcsState datagrams.
        /// </summary>
        private readonly MutableProtoObservable<PcsCommState> _pcsCommState;
        /// <summary>
        /// Set to null by Dispose through Interlocked.Exchange, so code running after disposal can
        /// find it null.
        /// </summary>
        private IPcsConnection _connection;
        private DatagramMessageDispatcher _dispatcher;
        private bool _disposed;

        /// <summary>
        /// Convenience constructor that builds a VsockPcsConnection from the pipe service, guid,
        /// flags and delayer, then uses the main constructor.
        /// </summary>
        internal PcsCommController(INamedPipeService namedPipeService, Guid guid,
            MutableProtoObservable<PcsCommState> pcsCommModuleState,
            IPhenotypeFlagsController phenotypeFlagsController, IDelayer delayer) :
            this(
                new VsockPcsConnection(namedPipeService,
                    guid, phenotypeFlagsController, delayer), pcsCommModuleState)
        {
        }

        /// <summary>
        /// Allow unit test to override these values
        /// </summary>
        TimeSpan IPcsCommControllerTestInterface.PcsConnectionTimeout
        {
            get => _pcsConnectionTimeout;
            set => _pcsConnectionTimeout = value;
        }

        Task IPcsCommControllerTestInterface.ConnectionTask => _connectionTask;

        /// <summary>
        /// Defaults to the configured setting. The test interface can replace it before
        /// StartListening, because ConnectAsync reads it when it opens the connection.
        /// </summary>
        private TimeSpan _pcsConnectionTimeout = Settings.Default.PcsConnectionTimeout;
        /// <summary>
        /// Holds the most recent ConnectAsync task. It is replaced on each reconnect and exposed
        /// only through the test interface.
        /// </summary>
        private Task _connectionTask;

        internal PcsCommController(IPcsConnection connection,
            MutableProtoObservable<PcsCommState> pcsCommState)
        {
            _pcsCommState = pcsCommState.NotNull();
            _connection = connection.NotNull();
            // The controller watches status changes itself for reconnect logic. The dispatcher
            // subscribes separately to start its own receive and send loops.
            _connection.ConnectionStatusChanged += OnConnectionStatusChanged;

            _dispatcher = new DatagramMessageDispatcher(_connection, new DatagramWireProtocol("PcsDatagramWireProtocol"),
                "PcsDatagramMessageDispatcher");
            // Every incoming PcsState datagram overwrites the PcsState field, whatever the current
            // connection status is.
            _dispatcher.RegisterReceiver(IpcMethods.PcsState,
                pcsState =>
                {
                    _pcsCommState.Mutate(s =>
                    {
                        s.PcsState = pcsState;
                        return true;
                    });
                });
        }

        /// <summary>
        /// Forwards to the dispatcher. Each request oneof case can have only one receiver, and a
        /// second registration for the same case throws InvalidOperationException.
        /// </summary>
        internal void RegisterAction<TRequest, TResponse>(IpcMethod<TRequest, TResponse> ipcMethod,
            Action<TRequest> requestAction)
            where TRequest : IMessage where TResponse : IMessage
        {
            _dispatcher.RegisterReceiver(ipcMethod, requestAction);
        }

        public bool StartListening()
        {
            // The first Mutate acts as a one-shot guard. Its callback refuses unless the status is
            // still unset, so calling StartListening a second time returns false and starts no
            // second connect.
            if (!_pcsCommState.Mutate(state =>
            {
                if (state.StatusCase != PcsCommState.StatusOneofCase.None)
                {
                    return false;
                }

                state.Disconnected = new PcsCommState.Types.Disconnected();
                return true;
            }))
            {
                return false;
            }

            // The ports are copied from the connection after the status is claimed, so a refused
            // StartListening leaves them untouched.
            _pcsCommState.Mutate(state =>
            {
                state.InputPort = _connection.InputPort;
                state.OutputPort = _connection.OutputPort;
                return true;
            });

            // Not awaited here. ConnectAsync catches its own exceptions and turns them into a
            // Failed status, and Timeout is the reason used for the first attempt.
            _connectionTask = ConnectAsync(PcsCommState.Types.Failed.Types.FailureReason.Timeout);
            return true;
        }

        /// <summary>
        /// timeoutFailureReason is recorded both when OpenAsync returns without a connection and
        /// when it throws. StartListening passes Timeout, and a reconnect passes ConnectionClosed.
        /// </summary>
        private async Task ConnectAsync(PcsCommState.Types.Failed.Types.FailureReason timeoutFailureReason)
        {
            try
            {
                await _connection.OpenAsync(_pcsConnectionTimeout);

                // Make sure we haven't been disposed already.
                if (_disposed)
                {
                    // After disposal no status is written, so a connect that finishes late leaves
                    // the state as it was.
                    return;
                }

                // OpenAsync came back but the connection is not up, for example because the
                // timeout elapsed. This is reported with the reason the caller chose.
                if (!_connection.Connected)
                {
                    HandleConnectionFailure(timeoutFailureReason);
                    return;
                }

                // A Failed status set in the meantime, for example by a concurrent failure path,
                // is kept rather than replaced with Connected.
                _pcsCommState.Mutate(state =>
                {
                    if (state.Failed != null)
                    {
                        return false;
                    }

                    state.Connected = new PcsCommState.Types.Connected();
                    return true;
                });
            }
            catch (Exception exception)
            {
                // Unwraps one level of AggregateException. This lets an ObjectDisposedException
                // from a disposed socket be logged as a warning instead of an error.
                var innerException = exception is AggregateException aggregateException
                    ? aggregateException.InnerException
                    : exception;
                if (innerException is ObjectDisposedException)
                {
                    _log.Warn($"Unable to connect PcsCommController as socket has been disposed.");
                }
                else
                {
                    _log.Error($"Unexpected error connecting PCS controller: {innerException}");
                }

                // Every exception ends in the same failure path with the caller's reason. An
                // unexpected error on the first attempt is therefore recorded as Timeout.
                HandleConnectionFailure(timeoutFailureReason);
            }
        }

        /// <summary>
        /// The first failure wins, and later calls leave the recorded reason alone. Invalidating
        /// the dispatcher completes queued requests with false, and later RequestAsync calls on it
        /// return false. The null check covers a dispatcher already cleared by Dispose.
        /// </summary>
        private void HandleConnectionFailure(PcsCommState.Types.Failed.Types.FailureReason reason)
        {
            _pcsCommState.Mutate(state =>
            {
                if (state.Failed != null)
                {
                    return false;
                }

                state.Failed = new PcsCommState.Types.Failed { Reason = reason };
                return true;
            });

            _dispatcher?.Invalidate();
        }

        private void OnConnectionStatusChanged(object sender, ConnectionStatusChangedEventArgs args)
        {
            // Only events from the current connection count. After Dispose, _connection is null,
            // so a stray event from the old connection is ignored.
            if (sender != _connection)
            {
                return;
            }

            _pcsCommState.Mutate(state =>
            {
                if (state.Failed != null)
                {
                    return false;
                }

                // Only a drop from Connected triggers a reconnect. Connect events, and disconnects
                // while already Disconnected, change nothing. The new ConnectAsync starts inside
                // the Mutate callback and replaces _connectionTask.
                if (!args.Connected && state.Connected != null)
                {
                    state.Disconnected = new PcsCommState.Types.Disconnected();
                    _connectionTask = ConnectAsync(PcsCommState.Types.Failed.Types.FailureReason.ConnectionClosed);
                    return true;
                }

                return false;
            });
        }

        /// <summary>
        /// Throws if StartListening was never called, and throws ObjectDisposedException after
        /// Dispose. Otherwise it returns the dispatcher's task, which is true once the datagram is
        /// written and false if the dispatcher is invalidated. It does not require a live
        /// connection, because the request waits in the dispatcher's queue until one exists.
        /// </summary>
        public Task<bool> RequestAsync<TRequest, TResponse>(
            IpcMethod<TRequest, TResponse> ipcMethod, TRequest request)
        {
            if (_pcsCommState.GetCurrentState().StatusCase == PcsCommState.StatusOneofCase.None)
            {
                throw new InvalidOperationException("PCS module has not been started.");
            }

            return _dispatcher == null
                ? throw new ObjectDisposedException("PCS module has been disposed.")
                : _dispatcher.RequestAsync(ipcMethod, request);
        }

        public void Dispose()
        {
            // Set first so an in-flight ConnectAsync stops right after OpenAsync returns, instead
            // of writing status for a torn-down controller.
            _disposed = true;

            // Can be accessed cross-thread. Make a local copy and operate that to guarantee the actual value
            // accessed by the disposal.
            var connection = Interlocked.Exchange(ref _connection, null);
            if (connection != null)
            {
                connection.ConnectionStatusChanged -= OnConnectionStatusChanged;

                // This will unblock the ReadAsync loop in StartReceivingAsync()
                connection.Dispose();
            }

            // Clearing the field makes later RequestAsync calls throw ObjectDisposedException.
            // Disposing the dispatcher invalidates it, which completes its queued requests with
            // false.
            Interlocked.Exchange(ref _dispatcher, null)?.Dispose();
        }
    }
}

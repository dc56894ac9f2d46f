/*
 * Runs a datagram IPC link to the Kiwi VM and mirrors both the link's lifecycle and the states the
 * VM reports into a shared observable KiwiVmCommState. The constructor subscribes to connection
 * status and registers receivers for three VM state messages. StartListening moves the status from
 * None to Disconnected once, then starts ConnectAsync without awaiting it. A successful open sets
 * Connected; an exception or a later disconnect sets Failed, which is final because every
 * transition checks for it first. RequestAsync needs StartListening to have run and Dispose not to
 * have run.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Service.Ipc;
using Google.Hpe.Service.KiwiEmulator.Utils;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Protobuf;
using Google.Play.Games.Ipc;
using Google.Play.Games.Logging;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Ipc;

namespace Google.Hpe.Service.KiwiEmulator.Vm
{
    public class KiwiVmCommController : IKiwiVmCommController
    {
        private static readonly Logger _log = Logger.ForEnclosingType();
        /// <summary>
        /// Five-minute default copied into KiwiVmConnectionTimeout; ConnectAsync reads that
        /// property when it opens, so a change made after StartListening does not affect the
        /// attempt already running.
        /// </summary>
        private static readonly TimeSpan _initialKiwiVmConnectionTimeout = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Shared with the caller, which supplies it; every change goes through Mutate, and each
        /// lambda here returns true only when it actually changed the state.
        /// </summary>
        private readonly MutableProtoObservable<KiwiVmCommState> _kiwiVmCommState;

        private IMessageTransport _connection;
        private DatagramMessageDispatcher _dispatcher;
        private bool _disposed;

        public TimeSpan KiwiVmConnectionTimeout { get; set; } = _initialKiwiVmConnectionTimeout;

        internal KiwiVmCommController(IMessageTransport connection, MutableProtoObservable<KiwiVmCommState> kiwiVmCommState)
        {
            _kiwiVmCommState = Require.NotNull(kiwiVmCommState);
            _connection = Require.NotNull(connection);
            _connection.ConnectionStatusChanged += OnConnectionStatusChanged;
            
            // The three receivers copy VM-reported state messages into _kiwiVmCommState; others
            // can be added through RegisterAction.
            _dispatcher = new DatagramMessageDispatcher(_connection, new DatagramWireProtocol("KiwiVmDatagramWireProtocol"), "KiwiVmDatagramMessageDispatcher");
            _dispatcher.RegisterReceiver<KiwiVmState, EmptyResponse>(IpcMethods.KiwiVmState, OnReceivedKiwiVmState);
            _dispatcher.RegisterReceiver<KiwiVmProcessState, EmptyResponse>(IpcMethods.KiwiVmProcessState,
                OnReceivedKiwiVmProcessState);
            _dispatcher.RegisterReceiver<KiwiVmAudioStates, EmptyResponse>(IpcMethods.KiwiVmAudioStates,
                OnReceivedKiwiVmAudioStates);
        }

        /// <summary>
        /// Uses _dispatcher directly, and Dispose sets that field to null, so this must be called
        /// before disposal.
        /// </summary>
        internal void RegisterAction<TRequest, TResponse>(IpcMethod<TRequest, TResponse> ipcMethod, Action<TRequest> requestAction) where TRequest : IMessage where TResponse : IMessage
        {
            _dispatcher.RegisterReceiver<TRequest, TResponse>(ipcMethod, requestAction);
        }

        public bool StartListening()
        {
            // Only the first call gets past this: it moves the status from None to Disconnected,
            // and any later call sees a non-None status and returns false without starting another
            // connection.
            if (!_kiwiVmCommState.Mutate(state =>
                {
                    if (state.StatusCase != KiwiVmCommState.StatusOneofCase.None)
                    {
                        return false;
                    }
                    state.Disconnected = new KiwiVmCommState.Types.Disconnected();
                    return true;
                }))
            {
                return false;
            }
            
            // Not awaited, so this returns true once the attempt starts; the outcome shows up only
            // as a Connected or Failed state change.
            ConnectAsync(KiwiVmCommState.Types.Failed.Types.FailureReason.ConnectionTimedOut);
            return true;
        }

        private async Task ConnectAsync(
            KiwiVmCommState.Types.Failed.Types.FailureReason timeoutFailureReason)
        {
            try
            {
                await _connection.OpenAsync(KiwiVmConnectionTimeout);
                // If Dispose ran while OpenAsync was pending, the state is left alone instead of
                // being marked Connected.
                if (_disposed)
                {
                    return;
                }

                // Connected is not written over a Failed status, for example one set by a failure
                // already recorded by HandleConnectionFailure.
                _kiwiVmCommState.Mutate(state =>
                {
                    if (state.Failed != null)
                    {
                        return false;
                    }

                    state.Connected = new KiwiVmCommState.Types.Connected();
                    return true;
                });
            }
            catch (OperationCanceledException)
            {
                // All three catch blocks record the same timeoutFailureReason, so from
                // StartListening a disposed pipe or an unexpected error is also reported as
                // ConnectionTimedOut; only the log text tells them apart.
                _log.Error($"Unable to connect KiwiVmCommController due to timeout");
                HandleConnectionFailure(timeoutFailureReason);
            }
            catch (ObjectDisposedException)
            {
                _log.Error($"Unable to connect KiwiVmCommController since named pipe has been disposed.");
                HandleConnectionFailure(timeoutFailureReason);
            }
            catch (Exception e)
            {
                _log.Error($":Unexpected error connecting the controller: {e}");
                HandleConnectionFailure(timeoutFailureReason);
            }
        }

        /// <summary>
        /// Records only the first failure, then invalidates the dispatcher; the null-conditional
        /// covers the case where Dispose has already cleared _dispatcher.
        /// </summary>
        private void HandleConnectionFailure(KiwiVmCommState.Types.Failed.Types.FailureReason reason)
        {
            _kiwiVmCommState.Mutate(state =>
            {
                if (state.Failed != null)
                {
                    return false;
                }

                state.Failed = new KiwiVmCommState.Types.Failed
                {
                    Reason = reason
                };
                return true;
            });
            _dispatcher?.Invalidate();
        }

        private void OnConnectionStatusChanged(object sender, ConnectionStatusChangedEventArgs args)
        {
            // Ignores events from any connection other than the current one, including every event
            // after Dispose has set _connection to null.
            if (sender != _connection)
            {
                return;
            }

            _kiwiVmCommState.Mutate(state =>
            {
                if (state.Failed != null)
                {
                    return false;
                }

                // Only a drop out of Connected becomes ConnectionLost; a disconnect before the
                // first open, or any connect event, changes nothing, because ConnectAsync alone
                // sets Connected.
                if (!args.Connected && state.Connected != null)
                {
                    state.Failed = new KiwiVmCommState.Types.Failed
                    {
                        Reason = KiwiVmCommState.Types.Failed.Types.FailureReason.ConnectionLost
                    };
                    return true;
                }

                return false;
            });
        }

        
        
        /// <summary>
        /// This and the two receivers below replace their sub-message only when the new one differs
        /// by value, so a repeated identical report raises no change for observers.
        /// </summary>
        private void OnReceivedKiwiVmState(KiwiVmState request)
        {
            _kiwiVmCommState.Mutate(state =>
            {
                if (!request.Equals(state.KiwiVmState))
                {
                    state.KiwiVmState = request;
                    return true;
                }
                return false;
            });
        }

        private void OnReceivedKiwiVmProcessState(KiwiVmProcessState request)
        {
            _kiwiVmCommState.Mutate(state =>
            {
                if (!request.Equals(state.KiwiVmProcessState))
                {
                    state.KiwiVmProcessState = request;
                    return true;
                }
                return false;
            });
        }

        private void OnReceivedKiwiVmAudioStates(KiwiVmAudioStates request)
        {
            _kiwiVmCommState.Mutate(state =>
            {
                if (!request.Equals(state.KiwiVmAudioStates))
                {
                    state.KiwiVmAudioStates = request;
                    return true;
                }
                return false;
            });
        }

        public Task<bool> RequestAsync<TRequest, TResponse>(IpcMethod<TRequest, TResponse> ipcMethod, TRequest request)
        {
            // Throws through Check if StartListening has never run, and throws
            // ObjectDisposedException after Dispose; otherwise it returns the dispatcher's own
            // bool result.
            Check.True(_kiwiVmCommState.GetCurrentState().StatusCase != KiwiVmCommState.StatusOneofCase.None,
                $"Module has not been started.");
            if (_dispatcher == null)
            {
                throw new ObjectDisposedException($"Module has been disposed.");
            }

            return _dispatcher.RequestAsync(ipcMethod, request);
        }
        
        public void Dispose()
        {
            // Set first, so a ConnectAsync still waiting on OpenAsync returns without writing
            // Connected.
            _disposed = true;
            // Interlocked.Exchange hands each resource to only one caller, so repeated or
            // concurrent Dispose calls dispose the connection and dispatcher at most once;
            // unsubscribing first keeps any status event raised while the connection is disposed
            // from reaching OnConnectionStatusChanged.
            var connection = Interlocked.Exchange(ref _connection, null);
            if (connection != null)
            {
                connection.ConnectionStatusChanged -= OnConnectionStatusChanged;
                connection.Dispose();
            }
            
            Interlocked.Exchange(ref _dispatcher, null)?.Dispose();
        }
    }
}

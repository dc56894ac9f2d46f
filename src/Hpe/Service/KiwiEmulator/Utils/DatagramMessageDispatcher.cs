/*
 * Exchanges protobuf Datagram messages over an IMessageTransport through a wire protocol. Outbound
 * requests get increasing string ids and wait in a queue. A single send worker writes them in
 * order, completing each caller's task with true once written, or with false when the dispatcher
 * is invalidated. Inbound datagrams that carry a RequestId are routed by their request-body oneof
 * case to a receiver registered earlier. Datagrams that carry only ResponseTo are logged and
 * dropped, so a request's result reflects only the write and never a reply. A connection-up event
 * starts the receive loop, at most one at a time, and the send worker. Invalidate stops both
 * permanently.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Service.Ipc;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Ipc;
using Google.Play.Games.Logging;
using Google.Play.Games.Service.Ipc;
using Google.Protobuf;

namespace Google.Hpe.Service.KiwiEmulator.Utils
{
    /// <summary>
    /// Interface to the administrative channel connection between the PC and the Android guest
    /// operating system environment.
    /// </summary>
    public class DatagramMessageDispatcher : IDisposable
    {
        /// <summary>
        /// The head entry is peeked, written and only then dequeued. If a write fails because the
        /// connection closed, the request stays at the front and is sent again on the next connect.
        /// </summary>
        private readonly ConcurrentQueue<PendingRequest> _sendQueue = new ConcurrentQueue<PendingRequest>();
        private readonly IMessageWireProtocol<Datagram> _wireProtocolRef;
        private readonly IMessageTransport _messageTransportRef;
        /// <summary>
        /// A plain Dictionary keyed by request oneof case. It is filled by RegisterReceiver and
        /// read without locking by the receive loop.
        /// </summary>
        private readonly Dictionary<Datagram.RequestBodyOneofCase, RequestReceiver> _requestReceivers;
        private readonly Logger _log;
        /// <summary>
        /// Guards starting the receive loop, and it pairs the invalidation check in RequestAsync
        /// with the completion pass in Invalidate.
        /// </summary>
        private readonly object _mutex = new object();
        /// <summary>
        /// Set to 1 in the constructor and incremented once per RequestAsync call to form each
        /// datagram's RequestId.
        /// </summary>
        private AtomicInteger _nextCommandId;
        /// <summary>
        /// Keeps at most one send worker running. A worker claims it with GetAndSet(true) and
        /// releases it with CompareAndSet(true, false).
        /// </summary>
        private AtomicBoolean _sendWorkerActive;
        /// <summary>
        /// Once set it is never cleared. It ends both loops and makes RequestAsync return false.
        /// </summary>
        private volatile bool _invalidated;
        /// <summary>
        /// True while a receive loop runs. The loop clears it on exit, so a later connect event can
        /// start a fresh loop.
        /// </summary>
        private volatile bool _receiving;

        public DatagramMessageDispatcher(IMessageTransport messageTransportRef,
            IMessageWireProtocol<Datagram> wireProtocolRef, string tag = null)
        {
            _messageTransportRef = messageTransportRef.NotNull();
            _wireProtocolRef = wireProtocolRef.NotNull();
            _requestReceivers = new Dictionary<Datagram.RequestBodyOneofCase, RequestReceiver>();
            _messageTransportRef.ConnectionStatusChanged += OnConnectionStatusChanged;
            _log = tag == null ? Logger.For<DatagramMessageDispatcher>() : Logger.ForTag(tag);
            _nextCommandId = new AtomicInteger { Value = 1 };
        }

        /// <summary>
        /// The double-checked lock means concurrent connect events start only one receive loop. The
        /// send worker is then kicked to flush requests queued while disconnected. Disconnect
        /// events are ignored here, because the loops notice a lost connection on their own read or
        /// write.
        /// </summary>
        private void OnConnectionStatusChanged(object sender, ConnectionStatusChangedEventArgs e)
        {
            if (e.Connected)
            {
                if (!_receiving)
                {
                    using (Lock.On(_mutex))
                    {
                        if (!_receiving)
                        {
                            _receiving = true;
                            Task.Run(StartReceivingAsync);
                        }
                    }
                }

                StartSendWorkerIfNeededAsync();
            }
        }

        /// <summary>
        /// Reads until a read throws or the dispatcher is invalidated. Any exception ends the loop,
        /// with IpcException logged as a closed connection. A null datagram is skipped without
        /// ending the loop.
        /// </summary>
        private async Task StartReceivingAsync()
        {
            var connected = true;
            while (connected && !_invalidated)
            {
                Datagram datagram = null;
                try
                {
                    datagram = await _wireProtocolRef.ReadAsync(_messageTransportRef).ConfigureAwait(false);
                }
                catch (IpcException)
                {
                    _log.Warn($"read failed as connection is closed.");
                    connected = false;
                }
                catch (Exception e)
                {
                    _log.Error($"Exception while reading: {e}");
                    connected = false;
                }

                if (!connected)
                {
                    break;
                }

                if (datagram == null) continue;
                // A RequestId marks an incoming request. It takes priority, so a datagram with
                // both RequestId and ResponseTo is treated as a request.
                if (!string.IsNullOrEmpty(datagram.RequestId))
                {
                    if (_requestReceivers.TryGetValue(datagram.RequestBodyCase, out var receiver))
                    {
                        // Runs the handler on the receive loop itself; a slow handler delays every
                        // later datagram, and an exception from it is logged.
                        try
                        {
                            receiver.OnReceive(datagram);
                        }
                        catch (Exception e)
                        {
                            _log.Error($"Receiver for {datagram.RequestBodyCase} failed: {e}");
                        }
                    }
                    else
                    {
                        _log.Warn($"No {datagram.RequestBodyCase} receiver defined for request {datagram.RequestId}");
                    }
                }
                else if (!string.IsNullOrEmpty(datagram.ResponseTo))
                {
                    // Responses are not matched to queued requests, so a pending request's task
                    // never depends on one.
                    _log.Info($"Ignoring response message for request {datagram.ResponseTo}.");
                }
                else
                {
                    _log.Warn($"Ignoring datagram as neither requestId or responseTo is populated.");
                }
            }

            _receiving = false;
            _log.Info($"Exiting receiving task as no longer connected.");
        }

        /// <summary>
        /// GetAndSet returns the previous flag, so only the caller that flips it from false to true
        /// starts a worker. Callers ignore the returned task.
        /// </summary>
        private Task StartSendWorkerIfNeededAsync()
        {
            if (_sendQueue.Count > 0 && _messageTransportRef.Connected && !_invalidated &&
                !_sendWorkerActive.GetAndSet(true))
            {
                _log.Info($"Sending pending datagram messages.");
                return DoSendWorkerWorkAsync();
            }

            return Task.CompletedTask;
        }

        private async Task DoSendWorkerWorkAsync()
        {
            while (true)
            {
                if (_invalidated)
                {
                    _log.Info($"Dispatcher is invalidated so no longer processing send message queue.");
                    return;
                }

                if (!_messageTransportRef.Connected)
                {
                    _log.Info($"Message transport is disconnected.");
                    _sendWorkerActive.CompareAndSet(true, false);
                    return;
                }

                // With an empty queue, the worker releases the flag and then rechecks. If an item
                // arrived in between and no other worker claims the flag, the loop continues. This
                // covers an enqueuer that saw the flag still set and so started no worker.
                if (!_sendQueue.TryPeek(out var request))
                {
                    _log.Info($"No pending datagrams to send.");
                    _sendWorkerActive.CompareAndSet(true, false);
                    if (_sendQueue.IsEmpty || _sendWorkerActive.GetAndSet(true))
                    {
                        return;
                    }

                    continue;
                }

                var datagram = request.Datagram;
                try
                {
                    // The task completes with true once the datagram is written. It does not mean
                    // the other side has processed it.
                    await _wireProtocolRef.WriteAsync(_messageTransportRef, datagram).ConfigureAwait(false);

                    request.TaskSource.TrySetResult(true);
                    _sendQueue.TryDequeue(out _);
                }
                catch (IpcException)
                {
                    // The flag is released but the request stays queued with its task still
                    // pending. It completes on a later send after reconnecting, or with false when
                    // Invalidate runs.
                    _log.Error($"Unable to send datagram {datagram.RequestId} as connection is closed.");
                    _sendWorkerActive.CompareAndSet(true, false);
                    break;
                }
                catch (Exception e)
                {
                    // Any other write error invalidates the whole dispatcher. This completes every
                    // queued task with false and stops both loops.
                    _log.Error($"Unable to send datagram {datagram.RequestId} due to error: {e}.");
                    Invalidate();
                    break;
                }
            }
        }

        public async Task<bool> RequestAsync<TRequest, TResponse>(IpcMethod<TRequest, TResponse> ipcMethod,
            TRequest request)
        {
            // Ids are decimal strings from the counter, so two calls in a row get consecutive
            // numbers, one apart.
            var datagram = new Datagram { RequestId = _nextCommandId.IncrementAndGet().ToString() };
            ipcMethod.Request.Set(datagram, request);

            var pendingRequest = new PendingRequest(datagram);
            // The invalidation check and the enqueue share Invalidate's lock. A request therefore
            // cannot be queued after Invalidate has completed the queue's tasks, which would leave
            // it waiting forever.
            using (Lock.On(_mutex))
            {
                if (_invalidated)
                {
                    return false;
                }

                _log.Info($"scheduling to send request of type {datagram.RequestBodyCase}");

                _sendQueue.Enqueue(pendingRequest);
            }
            // While disconnected the request only waits in the queue. The next connect event
            // starts the worker that sends it.
            if (_messageTransportRef.Connected)
            {
                StartSendWorkerIfNeededAsync();
            }

            return await pendingRequest.TaskSource.Task;
        }

        /// <summary>
        /// An unlocked fast path is followed by a recheck under the lock. Queued entries get their
        /// task completed with false but stay in the queue, and TrySetResult leaves tasks that
        /// already completed unchanged.
        /// </summary>
        public void Invalidate()
        {
            if (_invalidated)
            {
                return;
            }

            using (Lock.On(_mutex))
            {
                if (_invalidated)
                {
                    return;
                }

                _invalidated = true;

                foreach (var request in _sendQueue)
                {
                    request.TaskSource.TrySetResult(false);
                }
            }
        }

        /// <summary>
        /// NOTE: Must be called before <see cref="StartListening"/>.
        /// </summary>
        public void RegisterReceiver<TRequest, TResponse>(IpcMethod<TRequest, TResponse> ipcMethod,
            Action<TRequest> receive)
            where TRequest : IMessage where TResponse : IMessage
        {
            // Only one receiver per request oneof case is allowed. A second registration for the
            // same case throws instead of replacing the first.
            if (_requestReceivers.ContainsKey(ipcMethod.Request.OneofCase))
            {
                throw new InvalidOperationException(
                    $"A receiver for specified request type has already been registered!");
            }

            _requestReceivers.Add(ipcMethod.Request.OneofCase,
                new RequestReceiver<TRequest, TResponse>(ipcMethod, receive));
        }

        /// <summary>
        /// Invalidates, unsubscribes from the transport and drops all receivers. The transport
        /// itself is not disposed here.
        /// </summary>
        public void Dispose()
        {
            Invalidate();
            _messageTransportRef.ConnectionStatusChanged -= OnConnectionStatusChanged;
            _requestReceivers.Clear();
        }

        /// <summary>
        /// Pairs a datagram with the completion source its caller awaits. Copies of the struct
        /// refer to the same TaskCompletionSource, so completing any copy completes the caller's
        /// task.
        /// </summary>
        private readonly struct PendingRequest
        {
            public PendingRequest(Datagram datagram)
            {
                Datagram = datagram;
                TaskSource = new TaskCompletionSource<bool>();
            }

            public Datagram Datagram { get; }
            public TaskCompletionSource<bool> TaskSource { get; }
        }

        /// <summary>
        /// A non-generic base that lets one dictionary hold receivers for different request message
        /// types.
        /// </summary>
        internal abstract class RequestReceiver
        {
            internal abstract void OnReceive(Datagram message);
        }

        internal sealed class RequestReceiver<TRequest, TResponse> : RequestReceiver
            where TRequest : IMessage where TResponse : IMessage
        {
            private readonly IpcMethod<TRequest, TResponse> _ipcMethod;
            private readonly Action<TRequest> _receive;

            internal RequestReceiver(IpcMethod<TRequest, TResponse> ipcMethod, Action<TRequest> receive)
            {
                _ipcMethod = ipcMethod.NotNull();
                _receive = receive.NotNull();
            }

            /// <summary>
            /// Pulls the typed request out of the datagram through the IPC method's request
            /// accessor and passes it to the registered callback on the receive loop.
            /// </summary>
            internal override void OnReceive(Datagram datagram)
            {
                var request = _ipcMethod.Request.Get(datagram);
                _receive(request);
            }
        }
    }
}

using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Service.KiwiEmulator.Utils;
using Google.Hpe.Service.SystemSettings;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Ipc;
using Google.Play.Games.Logging;

namespace Google.Hpe.Service.Security.DroidGuard
{
    /// <summary>
    /// Creates a listener for connections from the Droid Guard instance, and handles incoming requests from that instance.
    /// </summary>
    public class DroidGuardCommController : IDroidGuardCommControllerTestInterface, IDroidGuardCommController, IDisposable
    {
        /// <summary>
        /// The maximum number of simultaneous clients allowed.
        /// </summary>
        /// <remarks>
        /// In normal operation, only one client pipe listening in DroidGuard will exist. However, when clients drop
        /// their connections without notifying us, we won't know about the drop and won't free up the pipe that was
        /// associated with the dropped connection. As a simple workaround, we cap the total number of pipes at a
        /// somewhat higher number.
        /// </remarks>
        private const int MaxConcurrentConnections = 64;

        /// <summary>
        /// The maximum number of connection tasks that can be created waiting for a connection.
        /// </summary>
        private const int MaxWaitingConnections = 8;

        /// <summary>
        /// Exposes the same value as MaxWaitingConnectionsRetryAttempts, which is 4.
        /// </summary>
        int IDroidGuardCommControllerTestInterface.WaitingConnectionsRetryAttempts => MaxWaitingConnections / 2;
        TimeSpan IDroidGuardCommControllerTestInterface.InitialConnectionRetryDelay => _initialConnectionRetryDelay;

        /// <summary>
        /// The maximum number of what we'll retry at any one time for creating a waiting for a connection.
        /// </summary>
        private const int MaxWaitingConnectionsRetryAttempts = MaxWaitingConnections / 2;

        
        private static readonly Logger _log = Logger.ForEnclosingType();

        /// <summary>
        /// The TCP port the DroidGuard instance connects to.
        /// </summary>
        internal const int DroidGuardPort = 42637;
        
        /// <summary>
        /// The connection timeout period.
        /// </summary>
        public TimeSpan ConnectionTimeoutDuration { get; set; } = _defaultConnectionTimeout;
        
        private static readonly TimeSpan _defaultConnectionTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// The amount of time the initial connection attempt should take before retrying.
        /// </summary>
        private static readonly TimeSpan _initialConnectionRetryDelay = TimeSpan.FromSeconds(10);
        
        private readonly INamedPipeService _namedPipeServiceRef;
        private readonly BackgroundTaskCollection _connectionTasks = new BackgroundTaskCollection();
        private readonly Guid _guid;

        /// <summary>
        /// The number of pipes available.
        /// </summary>
        private readonly SemaphoreSlim _availableConnectionCount;

        private readonly IDelayerLite _delayer;

        private AtomicBoolean _runOnce;
        private AtomicInteger _nextConnectionId;

        /// <summary>
        /// Creates a new instance of this class.
        /// </summary>
        public DroidGuardCommController(
            INamedPipeService namedPipeServiceRef,
            ISystemSettingsModule systemSettingsModuleRef,
            IDelayerLite delayer = null)
        {
            _namedPipeServiceRef = Require.NotNull(namedPipeServiceRef, null);
            _guid = Require.NotNull(systemSettingsModuleRef, null).SessionGuid;
            _delayer = delayer ?? Clock.Instance;
            // Starts at 64 - 8 = 56 permits because the 8 initial waiting pipes are created
            // without taking a permit; the other 8 are implicitly held by them, so the count
            // reaches its maximum of 64 only when every pipe is closed.
            _availableConnectionCount = new SemaphoreSlim(MaxConcurrentConnections - MaxWaitingConnections, MaxConcurrentConnections);
        }


        /// <summary>
        /// The event that is raised when a client connection is established.
        /// </summary>
        public event EventHandler<DroidGuardConnectionArgs> ClientConnected;

        /// <summary>
        /// Creates listeners and handles incoming client connections.
        /// </summary>
        public void StartListening(CancellationToken cancellationToken)
        {
            // GetAndSet makes a second call, even from another thread, a no-op, so the initial
            // pool is created only once.
            if (_runOnce.GetAndSet(true))
            {
                _log.Warn($"StartListening already run.");
                return;
            }

            _connectionTasks.Add(StartListeningAsync(cancellationToken));
        }

        private async Task StartListeningAsync(CancellationToken cancellationToken)
        {
            // Forces the rest of this method onto the thread pool so StartListening returns before
            // any pipe is created.
            await Task.Run(() => { }, cancellationToken)
                .ConfigureAwait(false); // ensure task is scheduled first (for rigging tests)

            // Create the initial waiting connections.
            for (int i = 0; i < MaxWaitingConnections; i++)
            {
                try
                {
                    CreateWaitingConnection(cancellationToken);
                }
                catch (Exception e)
                {
                    _log.Warn($"Exception while creating initial listener: {e:full}");
                    // The pipe was never created, so its implicit permit is returned before the
                    // retry path takes one back through Wait in CreateNewWaitingConnectionAsync.
                    _availableConnectionCount.Release();
                    _connectionTasks.Add(CreateNewWaitingConnectionAsync(cancellationToken));
                }

            }

            _log.Debug($"Initialized.");
        }

        /// <summary>
        /// Creates a new waiting connection and adds handling for it's result.
        /// </summary>
        private void CreateWaitingConnection(CancellationToken cancellationToken)
        {
            // Every pipe shares the same vsock name built from the session guid and port, with the
            // instance cap set to MaxConcurrentConnections.
            var newPipe =
                _namedPipeServiceRef.CreateByteNamedPipe(VsockUtils.GetVsockPipeName(_guid, DroidGuardPort),
                    MaxConcurrentConnections);
            _connectionTasks.Add(WaitAndHandleConnectionAsync(newPipe, cancellationToken));
            _log.Debug($"Number of connection tasks running: {_connectionTasks.Count}.");
        }

        private async Task CreateNewWaitingConnectionAsync(CancellationToken cancellationToken)
        {
            // Tries a non-blocking take first so the warning is logged only when all permits are
            // in use.
            if (!_availableConnectionCount.Wait(0))
            {
                _log.Warn($"Reached connection limit; waiting for available slot.");
                await _availableConnectionCount.WaitAsync(cancellationToken);
            }

            _log.Debug($"Creating new listener.");

            /* Create a new pipe. This can throw an exception if we're over the connection limit. We'll attempt to mitigate
             * this by retrying with an increasing backoff.
             */
            int tries = MaxWaitingConnectionsRetryAttempts;
            TimeSpan delay = _initialConnectionRetryDelay;
            while (true)
            {
                // When cancelled here the loop leaves without creating a pipe and without
                // releasing the permit taken above.
                if (cancellationToken.IsCancellationRequested)
                {
                    _log.Debug($"Creating new listener cancelled.");
                    break;
                }

                try
                {
                    CreateWaitingConnection(cancellationToken);
                    break;
                }
                catch (Exception e)
                {
                    _log.Warn($"Exception while creating listener: {e:full}");
                    if (tries > 0)
                    {
                        try
                        {
                            // Cancellation during the delay is swallowed so the loop reaches the
                            // IsCancellationRequested check and exits by break instead of
                            // throwing.
                            await _delayer.Delay(delay, cancellationToken);
                        }
                        catch (OperationCanceledException)
                        {
                        }

                        // With a 10 second start and 4 retries the waits are 10, 20, 40 and 80
                        // seconds, for 150 seconds before the final rethrow.
                        delay += delay; // delay doubles every try

                        tries--;
                        continue;
                    }

                    // The permit taken for this pipe is returned before rethrowing, since no pipe
                    // now holds it; without this the pool would shrink by one on every exhausted
                    // retry.
                    _availableConnectionCount.Release();
                    _log.Error($"Number of retry attempts for creating listener", $"({MaxWaitingConnectionsRetryAttempts}) exceeded.");
                    throw;
                }
            }
        }

        Task IDroidGuardCommControllerTestInterface.CreateNewWaitingConnectionAsync(
            CancellationToken cancellationToken)
        {
            return CreateNewWaitingConnectionAsync(cancellationToken);
        }

        private async Task WaitAndHandleConnectionAsync(IByteNamedPipe pipe, CancellationToken ct)
        {
            // Ids start at 1 and are unique per controller, used only to tag log lines and exposed
            // through Id.
            int id = _nextConnectionId.IncrementAndGet();

            _log.Debug($"Waiting for connection ({id}).");
            // If this throws, the pipe and its permit are released and, unless cancelled, a
            // replacement pipe is created.
            try
            {
                await pipe.WaitForConnectionAsync(ct);
            }
            catch (Exception e)
            {
                _log.Warn($"Waiting for connection ({id}) failed: {e:full}");
                pipe.Dispose();
                _availableConnectionCount.Release();
                if (!ct.IsCancellationRequested)
                {
                    await CreateNewWaitingConnectionAsync(ct);
                }
                return;
            }

            _log.Debug($"Calling connection handler (for {id}).");


            if (ClientConnected is null)
            {
                _log.Error($"ClientConnected handler is not set (id {id}).");
                pipe.Dispose();
                // No subscriber means nobody will ever call Close on a connection, so the pipe and
                // its permit are released here instead.
                _availableConnectionCount.Release();
                return;
            }

            // After this call the permit for the pipe belongs to the DroidGuardConnection, and
            // Close is what returns it.
            ClientConnected?.Invoke(this, new DroidGuardConnectionArgs(new DroidGuardConnection(this, pipe, id, ct, ConnectionTimeoutDuration)));

            _log.Debug($"Creating replacement connection (for {id}).");
            // A replacement is created only after a client connects, so about
            // MaxWaitingConnections pipes stay waiting while accepted connections keep their
            // permits.
            await CreateNewWaitingConnectionAsync(ct);
            
            _log.Debug($"Leaving connection listener ({id}).");
        }


        public void Dispose()
        {
            _availableConnectionCount.Dispose();
        }

        /// <summary>
        /// A client connecting to our DroidGuard listening endpoint.
        /// </summary>
        private class DroidGuardConnection : IDroidGuardCommController.IDroidGuardConnection, IDisposable
        {
            
            private readonly DroidGuardCommController _owner;
            private readonly IByteNamedPipe _pipe;
            private readonly CancellationToken _cancellationToken;
            private readonly TimeSpan _connectionTimeoutDuration;
            private readonly int _id;
            private AtomicBoolean _isClosed;
            private AtomicBoolean _disposedValue;

            public DroidGuardConnection(
                DroidGuardCommController owner,
                IByteNamedPipe pipe,
                int id,
                CancellationToken cancellationToken,
                TimeSpan connectionTimeout)
            {
                _owner = owner;
                _pipe = pipe;
                _id = id;
                _cancellationToken = cancellationToken;
                _connectionTimeoutDuration = connectionTimeout;
            }

            /// <summary>
            /// Asynchronously writes the requested set of bytes.
            /// </summary>
            /// <returns>Returns true if the write was successful.</returns>
            public async Task<bool> SendAsync(byte[] buffer, int offset, int count)
            {
                // A closed connection returns false rather than throwing, so callers must check
                // the result.
                if (_isClosed)
                {
                    _log.Warn($"Trying to write to an already-closed connection ({_id}).");
                    return false;
                }

                try
                {
                    var linkedCts =
                        CancellationTokenSource.CreateLinkedTokenSource(_cancellationToken);
                    // Each call gets its own timeout measured from the start of that call, not
                    // from the start of the connection; either the timeout or the outer token
                    // cancels the write.
                    linkedCts.CancelAfter(_connectionTimeoutDuration);
                    await _pipe.WriteAsync(buffer, offset, count, linkedCts.Token);
                }
                catch (Exception e)
                {
                    if (e is OperationCanceledException)
                    {
                        _log.Warn($"Connection ({_id}) was cancelled.");
                    }
                    else if (e is System.IO.IOException)
                    {
                        _log.Warn($"Error writing to connection ({_id}): {e:full}");
                    }
                    else
                    {
                        _log.Warn($"Connection ({_id}) was interrupted by exception: {e:full}");
                    }
                    // Any failure, including a timeout, closes the connection for good; later
                    // calls return false without touching the pipe.
                    Close();
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Asynchronously reads a sequence of bytes from this connection's pipe and advances the position within the
            /// connection's stream.
            /// </summary>
            /// <returns>
            /// A task that represents the number of bytes read from the stream. It can be 0 if the end of the stream
            /// has been reached.
            /// </returns>
            public async Task<int> ReceiveAsync(byte[] buffer, int offset, int count)
            {
                if (_isClosed)
                {
                    _log.Warn($"Trying to read from an already-closed connection ({_id}).");
                    return 0;
                }

                int length = 0;
                try
                {
                    var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(_cancellationToken);
                    linkedCts.CancelAfter(_connectionTimeoutDuration);
                    length = await _pipe.ReadAsync(buffer, offset, count, linkedCts.Token);

                    // A zero-length read means the client closed its end, so the connection is
                    // closed and its permit returned.
                    if (length == 0)
                    {
                        _log.Debug($"Connection ({_id}) EOF.");
                        Close();
                    }
                }
                catch (Exception e)
                {
                    if (e is OperationCanceledException)
                    {
                        _log.Warn($"Connection ({_id}) was cancelled.");
                    }
                    else if (e is System.IO.IOException)
                    {
                        _log.Warn($"Error writing to connection ({_id}): {e:full}");
                    }
                    else
                    {
                        _log.Warn($"Connection ({_id}) was interrupted by exception: {e:full}");
                    }
                    // On failure length stays 0, so callers cannot tell an error from end of
                    // stream except by later calls also returning 0.
                    Close();
                }
                
                return length;
            }

            public int Id => _id;

            /// <summary>
            /// Close the client connection.
            /// </summary>
            public void Close()
            {
                // GetAndSet makes Close idempotent, so the permit is released exactly once even
                // when Send, Receive and Dispose all call it.
                if (_isClosed.GetAndSet(true))
                {
                    _log.Debug($"Connection ({_id}) already closed.");
                    return;
                }

                // Release returns the count before the increment, so count + 1 is the number now
                // available.
                var count = _owner._availableConnectionCount.Release();
                _log.Debug($"Closed connection ({_id}), {count + 1} connection(s) available.");
                
                // A pipe disposed elsewhere still gets its permit back above; only the second
                // Dispose is skipped.
                if (_pipe.IsDisposed)
                {
                    _log.Error($"Pipe disposed without closing connection ({_id}).");
                    return;
                }
                _pipe.Dispose();
            }

            /// <summary>
            /// Close the underlying pipe.
            /// </summary>
            public void Dispose()
            {
                // Close already guards against repeats; this flag only keeps Dispose from calling
                // it twice.
                if (!_disposedValue.GetAndSet(true))
                {
                    Close();
                }

                GC.SuppressFinalize(this);
            }
        }
    }
}

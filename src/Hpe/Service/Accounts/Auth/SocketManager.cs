using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;

namespace Google.Hpe.Service.Accounts.Auth
{
    /// <summary>
    /// Manages connections between <see cref="EmbeddedWebServer" /> and the backend.
    /// </summary>
    public sealed class SocketManager : ISocketManager
    {
        public delegate void ReadCallback(string message, ResponseCallback responseCallback);
        public delegate void ResponseCallback(string message);

        private const int ReadBufferSize = 1024;
        private static readonly TimeSpan _listenTimeout = TimeSpan.FromMinutes(10.0);

        private static readonly Logger _log = Logger.ForEnclosingType();
        private readonly object _listenerLock = new object();
        private readonly IEventScheduler<object> _listenTimeoutScheduler;

        private volatile Socket _listener;
        private volatile Action _timeoutAction;
        private volatile object _listenSession;

        public SocketManager(IEventSchedulerFactory createListenTimeoutScheduler)
        {
            // The scheduler calls OnListenTimeout with the session object set in
            // ExtendListenIfOpen.
            _listenTimeoutScheduler = Require.NotNull(createListenTimeoutScheduler.Create<object>(OnListenTimeout));
        }

        /// <summary>
        /// Instantiates the given <paramref name="readCallback">message processor</paramref> to listen for a web
        /// request on a free localhost port.
        /// </summary>
        /// <param name="readCallback">A function that knows how to handle the received request.</param>
        /// <param name="timeoutAction">An action to perform on timeout. Will be discarded after timeout or first accept.</param>
        /// <exception cref="InvalidOperationException">If already listening for a connection.</exception>
        /// <remarks>
        /// Loads up and utilizes a <see cref="_listener">Socket</see> and proceeds to execute an asynchronous
        /// accept on the listener.
        /// </remarks>
        public void ListenOnLocalhost(ReadCallback readCallback, Action timeoutAction)
        {
            using (Lock.On(_listenerLock))
            {
                if (_listener != null)
                {
                    throw new InvalidOperationException(
                        "SocketManager can only listen for one connection at a time");
                }
                // Port 0 on loopback lets the OS pick a free port that only local processes can
                // reach; the backlog of 1 fits the single redirect awaited.
                _listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                _listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                _listener.Listen(1);
                _listener.BeginAccept(AcceptCallback, Tuple.Create(_listener, readCallback));
                _timeoutAction = timeoutAction;
                // Starts the ten-minute timeout with a fresh session object.
                ExtendListenIfOpen();
            }
        }

        private void OnListenTimeout(object state)
        {
            Action timeout = null;
            using (Lock.On(_listenerLock))
            {
                // A stale timer carries an older session object and is ignored, so extending the
                // listen cannot be undone by an earlier timeout.
                if (_listener == null || _listenSession != state)
                {
                    return;
                }
                _listener.Close();
                _listener = null;
                timeout = _timeoutAction;
                _timeoutAction = null;
            }
            // Invoked outside the lock so the callback can call back into this class without
            // deadlocking.
            timeout?.Invoke();
        }

        /// <inheritdoc />
        public bool ExtendListenIfOpen()
        {
            using (Lock.On(_listenerLock))
            {
                if (_listener == null)
                {
                    return false;
                }
                // A new session object makes any earlier pending timeout recognisable as stale.
                _listenSession = new object();
                _listenTimeoutScheduler.RescheduleEvent(_listenTimeout, _listenSession, recurring: false);
                return true;
            }
        }

        /// <summary>
        /// Gets this socket manager's localhost URL.
        /// </summary>
        public string GetLocalhostUrl()
        {
            // Read without the lock; it throws once the connection is accepted or timed out.
            if (_listener == null)
            {
                throw new InvalidOperationException("SocketManager is not listening for a connection");
            }
            return $"http://localhost:{((IPEndPoint) _listener.LocalEndPoint).Port}";
        }

        private void AcceptCallback(IAsyncResult asyncResult)
        {
            var state = (Tuple<Socket, ReadCallback>) asyncResult.AsyncState;
            Socket communicator;
            Socket listener;
            using (Lock.On(_listenerLock))
            {
                // The listener was already closed by timeout or Dispose, and the accept ended for
                // that reason, or a newer listener has replaced it.
                if (_listener == null || _listener != state.Item1)
                {
                    return;
                }
                listener = _listener;
                // Clearing the field under the lock makes accept and timeout mutually exclusive:
                // whichever runs first wins.
                _listener = null;
                _listenTimeoutScheduler.Unschedule();
                _timeoutAction = null;
            }
            _log.Info($"Accepting connection");
            try
            {
                communicator = listener.EndAccept(asyncResult);
            }
            catch (ObjectDisposedException)
            {
                _log.Warn($"Tried to AcceptCallback on a disposed Socket.");
                return;
            }
            finally
            {
                // Only one request is accepted, so the listener is no longer needed.
                listener.Close();
            }

            try
            {
                // Read the request
                var data = new StringBuilder(ReadBufferSize);
                var buffer = new byte[ReadBufferSize];
                do
                {
                    // Receive blocks until data arrives; the loop stops once nothing more is buffered,
                    // so a request still in transit may be read only in part. Decoding each chunk
                    // separately can split a multi-byte UTF-8 character.
                    var byteCount = communicator.Receive(buffer);
                    data.Append(Encoding.UTF8.GetString(buffer, 0, byteCount));
                } while (communicator.Available > 0);

                _log.Info($"Processing message");
                state.Item2(
                    data.ToString(), message =>
                    {
                        // The connection stays open until the read callback answers, and it is closed
                        // after that single response.
                        communicator.Send(Encoding.UTF8.GetBytes(message));
                        communicator.Shutdown(SocketShutdown.Both);
                        communicator.Close();
                    });
            }
            catch (Exception e)
            {
                _log.Warn($"Failed to process accepted connection: {e.Message}");
                communicator.Close();
            }
        }

        public void Dispose()
        {
            _listenTimeoutScheduler.Unschedule();
            // Exchange takes the listener atomically so it is closed at most once even when a
            // callback runs at the same time.
            System.Threading.Interlocked.Exchange(ref _listener, null)?.Close();
            _timeoutAction = null;
        }
    }
}

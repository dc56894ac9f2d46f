using System;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using Google.Play.Games.Logging;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Ipc;
using Google.Play.Games.Service.Phenotype;

namespace Google.Hpe.Service.KiwiEmulator.Pcs
{
    /// <summary>
    /// Provides an interface for the PCS connection to the guest.
    /// Creates a pair of Named pipes used for sending packets to and receiving packets from
    /// the guest VM. To reduce the number of pipes used, the guest will initiate the connection.
    /// Guest Vsock ports 50051 and 50050 will be used for the send and receive pipes respectively.
    /// </summary>
    public class VsockPcsConnection : IPcsConnectionTestInterface
    {
        private static readonly Logger _log = Logger.ForEnclosingType();
        private readonly INamedPipeService _namedPipeService;
        private IByteNamedPipe _sendPipe;
        private IByteNamedPipe _receivePipe;
        private readonly CancellationTokenSource _clientDisconnectTokenSource;
        private const int ReservedBytesForFrameLength = 4;
        public event EventHandler<ConnectionStatusChangedEventArgs> ConnectionStatusChanged;
        public int InputPort { get; } = 50051;
        public int OutputPort { get; } = 50050;

        private static readonly TimeSpan _defaultPendingConnectionTimeout = TimeSpan.FromSeconds(5);
        private TimeSpan _pendingConnectionTimeout = _defaultPendingConnectionTimeout;

        private readonly Guid _guid;
        private readonly IPhenotypeFlagsController _phenotypeFlagsController;
        private readonly IDelayer _delayer;

        /// <param name="namedPipeService"> The NamedPipeService used for creating Vsock pipes </param>
        /// <param name="guid"> the guid to a VM shared directory </param>
        /// <param name="phenotypeFlagsController"> Enables the dynamic change of flag values at runtime.
        /// Currently only used to permit resizing of pcs connection timeout. </param>
        public VsockPcsConnection(INamedPipeService namedPipeService,
            Guid guid, IPhenotypeFlagsController phenotypeFlagsController, IDelayer delayer)
        {
            _namedPipeService = Require.NotNull(namedPipeService);
            _clientDisconnectTokenSource = new CancellationTokenSource();
            _guid = guid;
            _phenotypeFlagsController = phenotypeFlagsController;
            _delayer = delayer;
        }

        private IByteNamedPipe CreateNamedPipe(int port, Guid guid)
        {
            try
            {
                return _namedPipeService.CreateByteNamedPipe(string.Format("{0}\\vsock-{1}", guid, port),
                    numberOfAllowedInstances: 1);
            }
            catch (SystemException e)
            {
                throw new IOException("Unable to create Vsock pipe: " + e.Message);
            }
        }

        /// <summary>
        /// Opens the connection to the VM. Opening a connection can only be performed once.
        ///
        /// This method will continuously attempt to connect until:
        /// <list type="number">
        ///     <item> <description> A retry timeout occurs on calling this function. </description> </item>
        ///     <item> <description> The connection is dropped(through calling Dispose())
        /// in the event that PCS was terminated. </description> </item>
        /// </list>
        /// </summary>
        public async Task OpenAsync(TimeSpan pcsConnectionTimeout = default)
        {
            try
            {
                _log.Info($"Listening for PCS over vsock (guid={_guid}) ...");
                using (var pcsConnectionTimeoutCancellationSource = new CancellationTokenSource())
                {
                    // The timeout source is only cancelled here; each retry below keeps observing
                    // the same deadline through the linked token rather than restarting it.
                    pcsConnectionTimeoutCancellationSource.CancelAfterAsync(_delayer, pcsConnectionTimeout);
                    var stopOperationCancellationTokenSource =
                        CancellationTokenSource.CreateLinkedTokenSource(pcsConnectionTimeoutCancellationSource.Token,
                            _clientDisconnectTokenSource.Token);

                    // Each failed attempt tears down and recreates both pipes, so a guest that
                    // half-connected gets a fresh pair on the next round.
                    while (!await TryConnectAsync(stopOperationCancellationTokenSource))
                    {
                        _log.Warn("Connection attempt timed out. Retrying connection");
                    }

                    // Reached only once both pipes are connected, so listeners see a single
                    // false-to-true transition.
                    SetConnectionStatus(true);
                }
            }
            catch (OperationCanceledException)
            {
                _log.Warn("no longer waiting for PCS connection due to cancellation.");
            }
            catch (Exception e)
            {
                throw new IOException("Error occurred while connecting: " + e.Message, e);
            }
        }

        /// <summary>
        /// Attempts a connection. Returns true upon a successful connection or false on
        /// either a timeout or a shutdown cancellation.
        /// </summary>
        /// <param name="stopOperationCancellationTokenSource">Cancellation Token that will cancel a connection
        /// attempt in progress. </param>
        private async Task<bool> TryConnectAsync(CancellationTokenSource stopOperationCancellationTokenSource)
        {
            _log.Info("Creating Send and Receive pipes");
            // A per-attempt child of the stop token, so the short second-pipe deadline can cancel
            // this attempt without cancelling the caller's overall wait.
            using (var finalConnectionTokenSource =
                CancellationTokenSource.CreateLinkedTokenSource(stopOperationCancellationTokenSource.Token))
            {
                Task pendingConnectionTasks = null;
                try
                {
                    var pendingReceiveConnectionTask = OpenReceivePipeAsync(finalConnectionTokenSource.Token);
                    var pendingSendConnectionTask = OpenSendPipeAsync(finalConnectionTokenSource.Token);
                    // Waiting for either pipe first lets the guest connect in any order; the short
                    // deadline only starts once one side is in.
                    pendingConnectionTasks = Task.WhenAny(pendingReceiveConnectionTask, pendingSendConnectionTask);
                    await pendingConnectionTasks.WaitAsync(finalConnectionTokenSource.Token);

                    _log.Info("One pipe is connected. Waiting for the final one to connect.");
                    // Started only after the first pipe connects; if the second does not follow
                    // within this window the attempt returns false and is retried.
                    finalConnectionTokenSource.CancelAfterAsync(_delayer, _pendingConnectionTimeout);
                    pendingConnectionTasks = Task.WhenAll(pendingReceiveConnectionTask, pendingSendConnectionTask);
                    await pendingConnectionTasks.WaitAsync(finalConnectionTokenSource.Token);

                    _log.Info("Both pipes connected successfully.");
                    return true;
                }
                catch (OperationCanceledException)
                {
                    // Distinguishes the outer timeout or Dispose(), which must end OpenAsync, from
                    // the per-attempt deadline, which only means retry.
                    if (stopOperationCancellationTokenSource.Token.IsCancellationRequested)
                    {
                        throw;
                    }
                    else
                    {
                        _log.Warn("Both pipe's connections were never made in time.");
                        try
                        {
                            // Observes the cancelled WhenAny or WhenAll task so its exception is
                            // not left unobserved before the pipes are recreated.
                            if(pendingConnectionTasks != null)
                                await pendingConnectionTasks; // Cleaning up unwaited task
                        }
                        catch (OperationCanceledException)
                        {
                            _log.Info("The pending pipe connections task cancelled successfully");
                        }
                        return false;
                    }
                }
                // The below should never occur, but we aren't sure what other exception may be caused.
                catch (Exception e)
                {
                    _log.Warn($"Unexpected exception caught. A retry attempt should be made anyways. {e}");
                    return false;
                }
            }
        }

        /// <summary>
        /// Creates a receive pipe and waits for the client to connect to it.
        /// </summary>
        private async Task OpenReceivePipeAsync(CancellationToken token)
        {
            // The old pipe is detached before disconnecting so a concurrent Dispose() cannot
            // dispose the same instance twice.
            var pipe = Interlocked.Exchange(ref _receivePipe, null);
            pipe?.Disconnect();
            pipe?.Dispose();
            // Only one instance is allowed per pipe name, so the previous pipe must be gone before
            // this one is created.
            _receivePipe = CreateNamedPipe(OutputPort, _guid);
            await _receivePipe.WaitForConnectionAsync(token);
            _log.Info("Receive Pipe connected successfully.");
        }

        /// <summary>
        /// Creates a send pipe and waits for the client to connect to it.
        /// </summary>
        private async Task OpenSendPipeAsync(CancellationToken token)
        {
            var pipe = Interlocked.Exchange(ref _sendPipe, null);
            pipe?.Disconnect();
            pipe?.Dispose();
            _sendPipe = CreateNamedPipe(InputPort, _guid);
            await _sendPipe.WaitForConnectionAsync(token);
            _log.Info("Send Pipe connected successfully.");
        }

        /// <summary>
        /// Indicates whether or not the client (VM) is connected.
        /// </summary>
        public bool Connected { get; private set; }

        TimeSpan IPcsConnectionTestInterface.PendingConnectionTimeout
        {
            get => _pendingConnectionTimeout;
            set => _pendingConnectionTimeout = value;
        }

        /// <summary>
        /// Sets the connection status, and notifies listeners.
        /// </summary>
        private void SetConnectionStatus(bool connected)
        {
            if (Connected != connected)
            {
                Connected = connected;
                ConnectionStatusChanged?.Invoke(this,
                    new ConnectionStatusChangedEventArgs(connected));
            }
        }

        /// <summary>
        /// Asynchronously reads a packet from the VM
        /// </summary>
        /// <param name="buffer">Buffer that receives the data read from the VM</param>
        /// <param name="token">Cancellation Token for the read</param>
        /// <returns>Length of the read data</returns>
        public async Task<int> ReadAsync(byte[] buffer, int offset, int length, CancellationToken token)
        {
            // Null means OpenAsync never created the pipe or Dispose() cleared it; a
            // connected-but-closed state returns 0 instead of throwing.
            if (_receivePipe == null)
            {
                throw new InvalidOperationException(
                    "Connection has not been opened or has been disposed");
            }
            if (Connected == false)
            {
                return 0;
            }
            try
            {
                var numBytesRead = await _receivePipe.ReadAsync(buffer, offset, length, token);
                // Zero bytes signals the guest closed its end; the status flips once and later
                // reads return 0 without touching the pipe.
                if (numBytesRead <= 0)
                {
                    _log.Info($"Read 0 bytes, closing connection.");
                    SetConnectionStatus(false);
                }
                return numBytesRead;
            }
            catch (IOException e)
            {
                _log.Error($"PCS connection read failed: {e}");
                SetConnectionStatus(false);
            }
            return 0;
        }

        /// <summary>
        /// Asynchronously writes a packet to the VM
        /// </summary>
        /// <param name="buffer">Data to be written to the VM</param>
        /// <param name="token">Cancellation Token for the write</param>
        public async Task WriteAsync(byte[] buffer, CancellationToken token)
        {
            if (_sendPipe == null)
            {
                throw new InvalidOperationException(
                        "Connection has not been opened or has been disposed");
            }
            // Unlike ReadAsync, writing on a closed connection throws so callers cannot treat a
            // dropped packet as sent.
            if (Connected == false)
            {
                throw new IpcException("Connection is closed");
            }
            try
            {
                await _sendPipe.WriteAsync(buffer, 0, buffer.Length, token);
            }
            catch (IOException e)
            {
                SetConnectionStatus(false);
                throw new IpcException("Connection is closed: " + e.Message);
            }
        }

        /// <summary>
        /// Closes the send and receive pipes. This will close the connection
        /// as the client will throw an exception during the next read.
        /// </summary>
        public void Dispose()
        {
            _log.Info("Triggering Dispose() cancellation token");
            // Cancelling first makes any in-progress OpenAsync stop retrying before the pipes are
            // taken away.
            _clientDisconnectTokenSource?.Cancel();
            Interlocked.Exchange(ref _sendPipe, null)?.Dispose();
            Interlocked.Exchange(ref _receivePipe, null)?.Dispose();
        }

        public Task<bool> TryConnectAsyncProxyAsync(CancellationTokenSource stopOperationCancellationTokenSource)
        {
            return TryConnectAsync(stopOperationCancellationTokenSource);
        }
    }
}

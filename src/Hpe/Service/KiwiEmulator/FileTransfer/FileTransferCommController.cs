using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Service.Ipc;
using Google.Hpe.Service.KiwiEmulator.Utils;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Ipc;
using Google.Play.Games.Logging;

namespace Google.Hpe.Service.KiwiEmulator.FileTransfer
{
    /// <summary>
    /// Listens on the guest's file transfer vsock port, raises each packet the guest sends, and
    /// sends packets back over the same connection. When the guest drops the connection, a new one
    /// is awaited after a short delay until the token given to
    /// <see cref="ConnectAndStartReceivingAsync"/> is cancelled or this controller is disposed.
    /// </summary>
    internal sealed class FileTransferCommController : IFileTransferCommController
    {
        // The guest's file bridge connects to this vsock port. Like the other vsock ports of the
        // service, it must not be shared with another vsock pipe.
        internal const int Port = 50202;

        private static readonly Logger _log = Logger.ForEnclosingType();
        private static readonly TimeSpan _reconnectDelay = TimeSpan.FromSeconds(1);

        private readonly INamedPipeService _namedPipeService;
        private readonly Guid _guid;
        private readonly IDelayer _delayer;
        private readonly IMessageWireProtocol<FileTransferPacket> _protocol;
        private readonly CancellationTokenSource _disposedTokenSource = new CancellationTokenSource();
        private readonly object _mutex = new object();

        private IMessageTransport? _connection;
        private FileTransferConnectionState _connectionState = FileTransferConnectionState.Disconnected;

        internal FileTransferCommController(INamedPipeService namedPipeService, Guid guid, IDelayer delayer)
        {
            _namedPipeService = Require.NotNull(namedPipeService);
            _guid = guid;
            _delayer = Require.NotNull(delayer);
            // Each packet is a big-endian length prefix followed by a serialized FileTransferPacket.
            _protocol = new ProtoWireProtocol<FileTransferPacket>(
                _log,
                new BigEndianSizePrefixedWireProtocol(_log),
                FileTransferPacket.Parser);
        }

        public event EventHandler<FileTransferPacket>? PacketReceived;

        internal FileTransferConnectionState ConnectionState
        {
            get
            {
                using (Lock.On(_mutex))
                {
                    return _connectionState;
                }
            }
        }

        public async Task ConnectAndStartReceivingAsync(CancellationToken token)
        {
            using var linkedTokenSource =
                CancellationTokenSource.CreateLinkedTokenSource(token, _disposedTokenSource.Token);
            CancellationToken stopToken = linkedTokenSource.Token;

            while (!stopToken.IsCancellationRequested)
            {
                IMessageTransport? connection = null;
                try
                {
                    connection = new MessagePipeConnection(
                        _namedPipeService.CreateMessageNamedPipe(VsockUtils.GetVsockPipeName(_guid, Port)),
                        "FileTransferConnection");
                    // Disposing the pipe is the only way to end a wait for the guest or a read.
                    using (stopToken.Register(connection.Dispose))
                    {
                        _log.Info("Waiting for the guest file bridge to connect...");
                        await connection.OpenAsync();
                        SetConnection(connection);
                        _log.Info("Guest file bridge connected.");

                        while (!stopToken.IsCancellationRequested)
                        {
                            // A frame that does not parse is dropped and the next one is read.
                            FileTransferPacket packet = await _protocol.ReadAsync(connection, stopToken);
                            if (packet != null)
                            {
                                PacketReceived?.Invoke(this, packet);
                            }
                        }
                    }
                }
                catch (Exception e) when (stopToken.IsCancellationRequested)
                {
                    _log.Info($"File transfer connection stopped: {e.Message}");
                }
                catch (IpcException e)
                {
                    // Expected when the guest closes its end.
                    _log.Warn($"File transfer connection lost: {e.Message}");
                }
                catch (SystemException e)
                {
                    _log.Warn($"File transfer connection failed: {e:full}");
                }
                finally
                {
                    SetConnection(null);
                    connection?.Dispose();
                }

                try
                {
                    await _delayer.Delay(_reconnectDelay, stopToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        public async Task SendPacketAsync(FileTransferPacket packet, CancellationToken token)
        {
            Require.NotNull(packet);
            IMessageTransport? connection;
            using (Lock.On(_mutex))
            {
                connection = _connectionState == FileTransferConnectionState.Connected ? _connection : null;
            }

            if (connection == null)
            {
                throw new IpcException("File transfer channel is not connected");
            }

            await _protocol.WriteAsync(connection, packet, token);
        }

        public void Dispose()
        {
            // Ends the connection loop, which disposes the current connection.
            _disposedTokenSource.Cancel();
        }

        private void SetConnection(IMessageTransport? connection)
        {
            using (Lock.On(_mutex))
            {
                _connection = connection;
                _connectionState = connection != null
                    ? FileTransferConnectionState.Connected
                    : FileTransferConnectionState.Disconnected;
            }
        }
    }
}

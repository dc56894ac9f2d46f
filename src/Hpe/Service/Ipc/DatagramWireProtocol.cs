/*
 * Reads and writes Datagram protobuf messages over an IPC byte stream. It delegates to a proto
 * protocol layered on big-endian size-prefixed framing and logs the request id and body case of
 * each message sent or received.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Ipc;
using Google.Play.Games.Logging;

namespace Google.Hpe.Service.Ipc
{
    public class DatagramWireProtocol : IMessageWireProtocol<Datagram>
    {
        private readonly Logger _log;
        
        public DatagramWireProtocol(string tag = null)
        {
            // A given tag names the logger; otherwise the logger is named for this type, and the
            // same logger is handed to both inner layers.
            _log = tag != null ? Logger.ForTag(tag) : Logger.For<DatagramWireProtocol>();
            _protoWireProtocol = new ProtoWireProtocol<Datagram>(
                _log,
                new BigEndianSizePrefixedWireProtocol(_log),
                Datagram.Parser);
        }

        private readonly ProtoWireProtocol<Datagram> _protoWireProtocol;

        public async Task WriteAsync(IAsyncByteWriter byteWriter, Datagram datagram, CancellationToken token)
        {
            Require.NotNull(byteWriter);
            Require.NotNull(datagram);

            await _protoWireProtocol.WriteAsync(byteWriter, datagram, token);

            // Logged only after the write completes, so a write that throws leaves no entry.
            _log.Info($"Sent outgoing message: {datagram.RequestId} - {datagram.RequestBodyCase}");
        }

        public async Task<Datagram> ReadAsync(IAsyncByteReader byteReader, CancellationToken token)
        {
            Require.NotNull(byteReader);

            var datagram = await _protoWireProtocol.ReadAsync(byteReader, token);

            // A null result from the inner reader is returned unchanged and not logged.
            if (datagram != null)
            {
                _log.Info($"Received incoming message: {datagram.RequestId} - {datagram.RequestBodyCase}");
            }

            return datagram;
        }
    }
}

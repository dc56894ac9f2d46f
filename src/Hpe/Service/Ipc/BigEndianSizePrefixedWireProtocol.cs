using System;
using System.Buffers.Binary;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using Google.Play.Games.Ipc;
using Google.Play.Games.Logging;

namespace Google.Hpe.Service.Ipc
{
    /// <summary>
    /// Carries a byte array as a four-byte big-endian length followed by that many bytes. A read
    /// keeps reading until the whole frame has arrived, however the bytes are split across reads.
    /// </summary>
    public class BigEndianSizePrefixedWireProtocol : IMessageWireProtocol<byte[]>
    {
        private const int SizePrefixLength = 4;

        private readonly Logger _log;

        public BigEndianSizePrefixedWireProtocol(Logger log)
        {
            _log = Require.NotNull(log);
        }

        /// <summary>
        /// The prefix and the body go out in one write, so a message-mode pipe carries each frame
        /// as one message.
        /// </summary>
        public async Task WriteAsync(IAsyncByteWriter byteWriter, byte[] message, CancellationToken token = default)
        {
            Require.NotNull(byteWriter);
            Require.NotNull(message);

            var frame = new byte[SizePrefixLength + message.Length];
            BinaryPrimitives.WriteInt32BigEndian(frame, message.Length);
            Buffer.BlockCopy(message, 0, frame, SizePrefixLength, message.Length);
            await byteWriter.WriteAsync(frame, token);
        }

        public async Task<byte[]> ReadAsync(IAsyncByteReader byteReader, CancellationToken token = default)
        {
            Require.NotNull(byteReader);

            var prefix = new byte[SizePrefixLength];
            await FillBufferAsync(byteReader, prefix, token);
            var size = BinaryPrimitives.ReadInt32BigEndian(prefix);
            if (size < 0)
            {
                _log.Error($"Received a negative message size: {size}");
                throw new IpcException($"invalid message size {size}");
            }

            var message = new byte[size];
            await FillBufferAsync(byteReader, message, token);
            return message;
        }

        /// <summary>
        /// A read of zero or fewer bytes before the buffer is full means the peer closed the
        /// connection in the middle of a frame.
        /// </summary>
        private static async Task FillBufferAsync(IAsyncByteReader byteReader, byte[] buffer, CancellationToken token)
        {
            var offset = 0;
            while (offset < buffer.Length)
            {
                var bytes = await byteReader.ReadAsync(buffer, offset, buffer.Length - offset, token);
                if (bytes <= 0)
                {
                    throw new IpcException("connection is closed");
                }
                offset += bytes;
            }
        }
    }
}

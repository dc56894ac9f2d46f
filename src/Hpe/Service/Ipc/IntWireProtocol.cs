/*
 * Sends each int as exactly four raw bytes in the machine's native byte order, as produced by
 * BitConverter, and reads them back the same way.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using Google.Play.Games.Ipc;

namespace Google.Hpe.Service.Ipc
{
    public class IntWireProtocol : IMessageWireProtocol<int>
    {
        public async Task WriteAsync(IAsyncByteWriter byteWriter, int message, CancellationToken token)
        {
            Require.NotNull(byteWriter);

            // Native order means both ends must share endianness; on a little-endian machine 1 is
            // written as 01 00 00 00.
            var data = BitConverter.GetBytes(message);
            await byteWriter.WriteAsync(data, token);
        }

        public async Task<int> ReadAsync(IAsyncByteReader byteReader, CancellationToken token)
        {
            Require.NotNull(byteReader);

            var buffer = new byte[4];
            // A stream may return fewer bytes per read than requested, so the buffer is filled in
            // a loop; a close partway through a value still counts as a closed connection.
            if (!await FillBufferAsync(byteReader, buffer, token))
            {
                throw new IpcException("connection is closed");
            }

            return BitConverter.ToInt32(buffer, startIndex: 0);
        }

        private async Task<bool> FillBufferAsync(IAsyncByteReader byteReader, byte[] buffer, CancellationToken token)
        {
            var offset = 0;
            while (offset < buffer.Length)
            {
                // Asks only for the bytes still missing; for example, reads of 3 and then 1 move
                // offset to 3 and then 4, which ends the loop.
                var bytes = await byteReader.ReadAsync(buffer, offset, buffer.Length - offset, token);
                if (bytes <= 0)
                {
                    return false;
                }
                offset += bytes;
            }
            return true;
        }
    }
}

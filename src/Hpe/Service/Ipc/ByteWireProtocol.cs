/*
 * Sends and receives a single byte as one whole IPC message, with no length prefix or other
 * framing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using Google.Play.Games.Ipc;

namespace Google.Hpe.Service.Ipc
{
    public class ByteWireProtocol : IMessageWireProtocol<byte>
    {
        public async Task WriteAsync(IAsyncByteWriter byteWriter, byte message, CancellationToken token)
        {
            Require.NotNull(byteWriter);

            await byteWriter.WriteAsync(new[] { message }, token);
        }

        public async Task<byte> ReadAsync(IAsyncByteReader byteReader, CancellationToken token)
        {
            Require.NotNull(byteReader);

            var data = new byte[1];
            // A read of zero or fewer bytes is taken to mean the peer closed the connection, so
            // the method throws instead of returning a byte that never arrived.
            if (await byteReader.ReadAsync(data, offset: 0, data.Length, token) <= 0)
            {
                throw new IpcException("connection is closed");
            }

            return data[0];
        }
    }
}

using System.Threading;
using System.Threading.Tasks;

namespace Google.Hpe.Service.Ipc
{
    /// <summary>
    /// Frames messages of type <typeparamref name="T"/> as bytes on a connection: a write puts
    /// one message on the writer, a read takes exactly one message off the reader.
    /// </summary>
    public interface IMessageWireProtocol<T>
    {
        Task WriteAsync(IAsyncByteWriter byteWriter, T message, CancellationToken token = default);

        /// <summary>
        /// Throws <see cref="Google.Play.Games.Ipc.IpcException"/> when the connection closes
        /// before a whole message has arrived. A protocol may return null for a whole frame that
        /// holds no valid message.
        /// </summary>
        Task<T> ReadAsync(IAsyncByteReader byteReader, CancellationToken token = default);
    }
}

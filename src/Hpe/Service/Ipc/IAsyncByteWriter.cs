using System.Threading;
using System.Threading.Tasks;

namespace Google.Hpe.Service.Ipc
{
    /// <summary>
    /// A sink of bytes written asynchronously, such as one end of a pipe.
    /// </summary>
    public interface IAsyncByteWriter
    {
        /// <summary>
        /// Writes the whole of <paramref name="buffer"/>.
        /// </summary>
        Task WriteAsync(byte[] buffer, CancellationToken token);
    }
}

using System.Threading;
using System.Threading.Tasks;

namespace Google.Hpe.Service.Ipc
{
    /// <summary>
    /// A source of bytes read asynchronously, such as one end of a pipe.
    /// </summary>
    public interface IAsyncByteReader
    {
        /// <summary>
        /// Reads up to <paramref name="length"/> bytes into <paramref name="buffer"/> at
        /// <paramref name="offset"/>. Returns the number of bytes read, which may be fewer than
        /// asked for; zero or fewer means the peer closed the connection.
        /// </summary>
        Task<int> ReadAsync(byte[] buffer, int offset, int length, CancellationToken token);
    }
}

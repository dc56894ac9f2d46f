using System.Threading.Tasks;

namespace Google.Hpe.Service.Ipc
{
    /// <summary>
    /// Represents an async message buffer.
    /// All readers receive all messages.
    /// A reader that is slow and doesn't consume messages quickly enough SHALL lose messages and receive a
    /// notification that it lost messages.
    /// All messages SHALL mirror the timestamps of the original messages.
    /// </summary>
    public interface IAsyncMessageStream<out T>
    {
        /// <summary>
        /// The current value of the next message to be consumed.
        /// </summary>
        T Current { get; }

        /// <summary>
        /// Whether or not the next message has been consumed. If there are no messages in the
        /// buffer currently, it will wait until it does receive a message, or the lag of the
        /// consumer changes.
        /// </summary>
        /// <returns>Whether or not there is another value available to consume</returns>
        Task<bool> MoveNextAsync();

        /// <summary>
        /// Whether or not this stream is closed and will not yield any more results.
        /// </summary>
        bool IsClosed { get; }
    }
}

namespace Google.Hpe.Scoping;

/// <summary>
/// A thread-safe first-in first-out queue whose readers can wait for the next item.
/// </summary>
/// <typeparam name="T">Type of the items.</typeparam>
public interface IAwaitableConcurrentQueue<T> : IDisposable
{
    /// <summary>Number of items waiting in the queue.</summary>
    int Count { get; }

    /// <summary>Adds an item; a waiting reader receives it.</summary>
    void Enqueue(T item);

    /// <summary>Takes the next item, waiting for one if the queue is empty.</summary>
    ValueTask<T> DequeueAsync(CancellationToken cancellationToken);
}

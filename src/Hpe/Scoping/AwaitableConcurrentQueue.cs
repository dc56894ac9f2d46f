using System.Collections.Concurrent;

namespace Google.Hpe.Scoping;

/// <inheritdoc cref="IAwaitableConcurrentQueue{T}"/>
public sealed class AwaitableConcurrentQueue<T> : IAwaitableConcurrentQueue<T>
{
    private readonly ConcurrentQueue<T> _items = new();
    private readonly SemaphoreSlim _available = new(0);

    /// <inheritdoc />
    public int Count => _items.Count;

    /// <inheritdoc />
    public void Enqueue(T item)
    {
        _items.Enqueue(item);
        _available.Release();
    }

    /// <inheritdoc />
    public async ValueTask<T> DequeueAsync(CancellationToken cancellationToken)
    {
        await _available.WaitAsync(cancellationToken).ConfigureAwait(false);

        // Each release matches one enqueued item, so an item is there once the wait is over.
        _items.TryDequeue(out var item);
        return item!;
    }

    /// <inheritdoc />
    public void Dispose() => _available.Dispose();
}

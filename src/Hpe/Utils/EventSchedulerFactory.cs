namespace Google.Hpe.Utils;

/// <summary>
/// Creates <see cref="EventScheduler{T}"/>s, which run their callbacks on the thread pool.
/// </summary>
public sealed class EventSchedulerFactory : IEventSchedulerFactory
{
    public IEventScheduler Create(Action callback)
    {
        ArgumentNullException.ThrowIfNull(callback);
        return new EventScheduler<object?>(_ => callback());
    }

    public IEventScheduler<T> Create<T>(Action<T> callback) => new EventScheduler<T>(callback);
}

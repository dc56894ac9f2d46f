namespace Google.Hpe.Utils;

/// <summary>
/// Creates event schedulers for callbacks.
/// </summary>
public interface IEventSchedulerFactory
{
    IEventScheduler Create(Action callback);

    IEventScheduler<T> Create<T>(Action<T> callback);
}

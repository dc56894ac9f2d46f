namespace Google.Hpe.Utils;

/// <summary>
/// Runs one callback, with a state value, at a scheduled time. At most one run is pending:
/// rescheduling moves it and replaces its state. Created by
/// <see cref="IEventSchedulerFactory.Create{T}(Action{T})"/>.
/// </summary>
public interface IEventScheduler<T>
{
    /// <summary>
    /// Schedules the callback to run with <paramref name="state"/> after <paramref name="delay"/>
    /// (at once for zero or a negative span), replacing the pending run; when
    /// <paramref name="recurring"/>, it then runs again every <paramref name="delay"/> until
    /// rescheduled or unscheduled.
    /// </summary>
    void RescheduleEvent(TimeSpan delay, T state, bool recurring = false);

    /// <summary>
    /// Cancels the pending run, if any.
    /// </summary>
    void Unschedule();
}

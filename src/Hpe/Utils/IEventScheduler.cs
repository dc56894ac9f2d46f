namespace Google.Hpe.Utils;

/// <summary>
/// Runs one callback at a scheduled time. At most one run is pending: rescheduling moves it.
/// Created by <see cref="IEventSchedulerFactory.Create(Action)"/>.
/// </summary>
public interface IEventScheduler
{
    /// <summary>
    /// Schedules the callback to run after <paramref name="delay"/> (at once for zero or a
    /// negative span), replacing the pending run; with <paramref name="allowEarlierOnly"/>, a
    /// pending run that comes sooner is kept instead.
    /// </summary>
    void RescheduleEvent(TimeSpan delay, bool allowEarlierOnly = false);

    /// <summary>
    /// Cancels the pending run, if any.
    /// </summary>
    void Unschedule();
}

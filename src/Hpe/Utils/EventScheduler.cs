using Google.Play.Games.Logging;

namespace Google.Hpe.Utils;

/// <summary>
/// An event scheduler on a <see cref="System.Threading.Timer"/>: the callback runs on the thread
/// pool, and an exception it throws is logged. A run that has already started is not stopped by
/// rescheduling or unscheduling.
/// </summary>
public sealed class EventScheduler<T> : IEventScheduler, IEventScheduler<T>
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    private readonly object _lock = new();
    private readonly Action<T> _callback;
    private readonly Timer _timer;
    private T _state = default!;
    private DateTimeOffset? _dueTime;
    private TimeSpan? _period;

    public EventScheduler(Action<T> callback)
    {
        _callback = callback ?? throw new ArgumentNullException(nameof(callback));
        _timer = new Timer(OnTimer);
    }

    public void RescheduleEvent(TimeSpan delay, bool allowEarlierOnly = false)
    {
        lock (_lock)
        {
            var dueTime = DateTimeOffset.UtcNow + Clamp(delay);
            if (allowEarlierOnly && _dueTime is { } pending && pending <= dueTime)
            {
                return;
            }

            Schedule(delay, null);
        }
    }

    public void RescheduleEvent(TimeSpan delay, T state, bool recurring = false)
    {
        lock (_lock)
        {
            _state = state;
            Schedule(delay, recurring ? Clamp(delay) : null);
        }
    }

    public void Unschedule()
    {
        lock (_lock)
        {
            _dueTime = null;
            _period = null;
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
        }
    }

    private void Schedule(TimeSpan delay, TimeSpan? period)
    {
        var dueIn = Clamp(delay);
        _dueTime = DateTimeOffset.UtcNow + dueIn;
        _period = period;
        // A zero period would make the timer fire continuously; the period is restarted by hand
        // after each run instead.
        _timer.Change(dueIn, Timeout.InfiniteTimeSpan);
    }

    private static TimeSpan Clamp(TimeSpan delay) => delay < TimeSpan.Zero ? TimeSpan.Zero : delay;

    private void OnTimer(object? _)
    {
        T state;
        lock (_lock)
        {
            // A timer callback that was already queued when the run was cancelled finds no due
            // time; one queued before the run was moved later (or a timer firing early) finds the
            // due time not yet reached and waits for the rest.
            if (_dueTime is not { } dueTime)
            {
                return;
            }

            var remaining = dueTime - DateTimeOffset.UtcNow;
            if (remaining > TimeSpan.Zero)
            {
                _timer.Change(remaining, Timeout.InfiniteTimeSpan);
                return;
            }

            state = _state;
            if (_period is { } period)
            {
                _dueTime = DateTimeOffset.UtcNow + period;
                _timer.Change(period, Timeout.InfiniteTimeSpan);
            }
            else
            {
                _dueTime = null;
            }
        }

        try
        {
            _callback(state);
        }
        catch (Exception e)
        {
            _log.Error($"Scheduled event callback failed: {e:full}");
        }
    }
}

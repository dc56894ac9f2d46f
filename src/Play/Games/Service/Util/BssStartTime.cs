using Google.Hpe.Utils.Timing;

namespace Google.Play.Games.Service.Util;

/// <summary>
/// The time the service process started, for the time-since-start metrics.
/// </summary>
public sealed class BssStartTime
{
    private readonly IClock _clock;

    public BssStartTime(DateTimeOffset startTime, IClock? clock = null)
    {
        StartTime = startTime;
        _clock = clock ?? Clock.Instance;
    }

    public DateTimeOffset StartTime { get; }

    /// <summary>
    /// Whole milliseconds from the start time to now.
    /// </summary>
    public long GetTimeSinceStartMs() => (long)(_clock.UtcNow - StartTime).TotalMilliseconds;
}

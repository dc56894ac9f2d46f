using System.Diagnostics;

namespace Google.Hpe.Utils.Timing;

/// <summary>
/// Elapsed time since <see cref="ITimer.StartTimer"/>, read from the monotonic high-resolution
/// counter, so changes to the wall clock don't affect it.
/// </summary>
public sealed class RunningTimer
{
    private readonly long _startTimestamp;

    internal RunningTimer(long startTimestamp)
    {
        _startTimestamp = startTimestamp;
    }

    /// <summary>Time since the start.</summary>
    public TimeSpan Elapsed() => Stopwatch.GetElapsedTime(_startTimestamp);

    /// <summary>Whole milliseconds since the start.</summary>
    public long ElapsedMilliseconds() => (long)Elapsed().TotalMilliseconds;
}

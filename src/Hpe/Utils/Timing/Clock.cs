using System.Diagnostics;

namespace Google.Hpe.Utils.Timing;

/// <summary>
/// The system clock: current time, delays and elapsed-time measurement.
/// </summary>
public sealed class Clock : IClock, IDelayer, ITimer
{
    /// <summary>
    /// The shared instance; the clock holds no state.
    /// </summary>
    public static Clock Instance { get; } = new();

    private Clock()
    {
    }

    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;

    public DateTimeOffset Now => DateTimeOffset.Now;

    public Task Delay(TimeSpan delay, CancellationToken cancellationToken = default) =>
        delay <= TimeSpan.Zero
            ? cancellationToken.IsCancellationRequested
                ? Task.FromCanceled(cancellationToken)
                : Task.CompletedTask
            : Task.Delay(delay, cancellationToken);

    public Task DelayUntil(DateTimeOffset time, CancellationToken cancellationToken = default) =>
        Delay(time - UtcNow, cancellationToken);

    public RunningTimer StartTimer() => new(Stopwatch.GetTimestamp());
}

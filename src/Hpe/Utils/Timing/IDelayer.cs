namespace Google.Hpe.Utils.Timing;

/// <summary>
/// Waits for a time span or until a point in time.
/// </summary>
public interface IDelayer : IDelayerLite
{
    /// <summary>
    /// Completes once the clock has reached <paramref name="time"/> (at once when it already
    /// has), or is cancelled when <paramref name="cancellationToken"/> is.
    /// </summary>
    Task DelayUntil(DateTimeOffset time, CancellationToken cancellationToken = default);
}

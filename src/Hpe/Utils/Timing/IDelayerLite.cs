namespace Google.Hpe.Utils.Timing;

/// <summary>
/// Waits for a time span, as an injectable dependency.
/// </summary>
public interface IDelayerLite
{
    /// <summary>
    /// Completes after <paramref name="delay"/> (at once for zero or a negative span), or is
    /// cancelled when <paramref name="cancellationToken"/> is.
    /// </summary>
    Task Delay(TimeSpan delay, CancellationToken cancellationToken = default);
}

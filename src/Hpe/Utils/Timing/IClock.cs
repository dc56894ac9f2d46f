namespace Google.Hpe.Utils.Timing;

/// <summary>
/// The current time, as an injectable dependency.
/// </summary>
public interface IClock
{
    /// <summary>The current time in UTC.</summary>
    DateTimeOffset UtcNow { get; }

    /// <summary>The current time with the local offset.</summary>
    DateTimeOffset Now { get; }
}

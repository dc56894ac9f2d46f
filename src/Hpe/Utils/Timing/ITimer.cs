namespace Google.Hpe.Utils.Timing;

/// <summary>
/// Starts measurements of elapsed time.
/// </summary>
public interface ITimer
{
    /// <summary>
    /// Starts measuring from now.
    /// </summary>
    RunningTimer StartTimer();
}

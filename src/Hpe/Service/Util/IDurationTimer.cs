namespace Google.Hpe.Service.Util;

using Google.Hpe.Shared.V1;

/// <summary>
/// This is an interface for a Duration Timer.
/// A DurationTimer tracks the TotalDurationSeconds, PausedDurationSeconds, and ResumedDurationSeconds.
/// </summary>
public interface IDurationTimer
{
    /// <summary>
    /// Create a Total TimingDuration which contains telemetry data on the Total,
    /// Paused, and Resumed durations.
    /// </summary>
    /// <returns>A TimingDuration with all the timing counters</returns>
    TimingDuration CreateDuration();

    /// <summary>
    /// Set the length of a duration to remove previous pauses.
    /// </summary>
    /// <param name="duration">The TimingDuration whose length we want to set to zero.</param>
    void SetDurationLength(TimingDuration duration);

    /// <summary>
    /// Increments the paused counters of the timers tracking and pause the running timer.
    /// </summary>
    void Pause();
    /// <summary>
    /// Increments the resumed counters of the timers tracking and resume the running timer.
    /// </summary>
    void Resume();
}

namespace Google.Hpe.Service.Util;

using System;

/// <summary>
/// Monitor the user activity
/// </summary>
public interface IUserActivityMonitor
{
    /// <summary>
    /// Invoked when the user activity is detected or inactive.
    /// </summary>
    event EventHandler<UserActivityEventArgs>? UserActivityEventHandler;

    /// <summary>
    /// Gets or sets the desired user inactivity timeout.
    /// </summary>
    TimeSpan UserInactivityTimeout {get; set;}

    /// <summary>
    /// Gets or sets the desired user activity monitor interval.
    /// </summary>
    TimeSpan MonitorUserActivityTimeInterval {get; set;}

    /// <summary>
    /// Starts monitoring of the user activity
    /// </summary>
    void StartMonitoring();

    /// <summary>
    /// Stops monitoring the user activity
    /// </summary>
    void StopMonitoring();

    /// <summary>
    ///  Evaluates whether the user is idle
    /// </summary>
    bool IsUserIdle();

    /// <summary>
    ///  Evaluates whether the user is active
    /// </summary>
    bool IsUserActive();
}

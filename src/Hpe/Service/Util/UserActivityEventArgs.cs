namespace Google.Hpe.Service.Util;

/// <summary>
/// A change in whether the user is active, raised by <see cref="IUserActivityMonitor"/>.
/// </summary>
public sealed class UserActivityEventArgs : EventArgs
{
    public UserActivityEventArgs(bool userBecameActive, bool userBecameIdle, TimeSpan timespanSinceLastUserActivity)
    {
        UserBecameActive = userBecameActive;
        UserBecameIdle = userBecameIdle;
        TimespanSinceLastUserActivity = timespanSinceLastUserActivity;
    }

    public bool UserBecameActive { get; }

    public bool UserBecameIdle { get; }

    /// <summary>How long ago the user's last input was.</summary>
    public TimeSpan TimespanSinceLastUserActivity { get; }
}

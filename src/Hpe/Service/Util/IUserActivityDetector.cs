namespace Google.Hpe.Service.Util;

using System;

/// <summary>An interface to detect the user level activity</summary>
public interface IUserActivityDetector
{
    /// <summary>
    /// Provides the time lapse since the last user activity was detected
    /// </summary>
    /// <returns>TimeSpan</returns>
    TimeSpan GetTimeSpanSinceLastUserActivity();
}

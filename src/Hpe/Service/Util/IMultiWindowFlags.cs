namespace Google.Hpe.Service.Util;

using Google.Hpe.Shared.V1;
using Google.Play.Games.Metrics;

/// <summary>
/// Get multiwindow flags and whether multiwindow modules are enabled
/// </summary>
public interface IMultiWindowFlags
{
    /// <summary>
    /// Given the current multiwindow feature and graphics api type, returns whether multiwindow is enabled
    /// </summary>
    /// <param name="multiWindowFeature">The multiwindow feature we want to check the state of</param>
    /// <param name="graphicsApiType">The graphics api currently set</param>
    /// <returns>Whether the specified multiwindow feature is enabled</returns>
    bool IsMultiWindowEnabled(
        ExperimentFlagSnapshot.Types.Features.Types.MultiWindowFeature multiWindowFeature,
        GraphicsApiType graphicsApiType);
}

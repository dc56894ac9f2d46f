using Google.Play.Games.Metrics;

namespace Google.Play.Games.Service.Recorder.API.MetricsAttribution;

/// <summary>
/// Attributes recorded events to the state of the client on this device: whether a milestone
/// (<see cref="FirstTimeMetric"/>) happens for the first time.
/// </summary>
public interface IMetricsAttributionModule
{
    /// <summary>
    /// The client state details to record with the event of <paramref name="metric"/>, its first-time field set
    /// to <paramref name="isFirstTime"/> when the milestone was not reached before on this device.
    /// </summary>
    ClientStateDetails GenerateClientStateDetailsAndSetFirstTimeField(FirstTimeMetric metric, bool isFirstTime);

    /// <summary>The client state details as they stand.</summary>
    ClientStateDetails GetClientStateDetails();
}

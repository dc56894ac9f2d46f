namespace Google.Play.Games.Service.Recorder.API.MetricsAttribution;

/// <summary>
/// The milestones whose first occurrence on this device is attributed in <see cref="Google.Play.Games.Metrics.ClientStateDetails"/>.
/// </summary>
public enum FirstTimeMetric
{
    /// <summary>The client finished its first initialization (onboarding).</summary>
    ClientInitialization,

    /// <summary>An app install was attempted.</summary>
    InstallApplication,

    /// <summary>An app install succeeded.</summary>
    InstallApplicationSuccess,

    /// <summary>A game launch was attempted.</summary>
    Launch,
}

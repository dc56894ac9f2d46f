namespace Google.Hpe.HardwareInfo;

/// <summary>
/// What a display adapter can do on a host with two GPUs (hybrid graphics: an integrated GPU
/// driving the display and a discrete one rendering).
/// </summary>
public enum DualGraphicsCapability
{
    /// <summary>The adapter is not the rendering GPU of a dual-graphics host, or that is not known.</summary>
    None,

    /// <summary>
    /// The adapter is the discrete GPU of a dual-graphics host: its frames reach a display the
    /// integrated GPU drives, which Windows' optimizations for windowed games speed up.
    /// </summary>
    DualGraphicsOptimizationForWindowedGames,
}

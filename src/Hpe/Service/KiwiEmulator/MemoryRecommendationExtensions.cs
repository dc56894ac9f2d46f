namespace Google.Hpe.Service.KiwiEmulator;

/// <summary>
/// Judgements on a <see cref="MemoryRecommendation"/> made by the memory policies.
/// </summary>
public static class MemoryRecommendationExtensions
{
    /// <summary>
    /// Whether the host can spare memory for the emulator. A policy leaves the recommended sizes
    /// unset when the host cannot spare the required RAM, and sets both when it can.
    /// </summary>
    public static bool HasSufficientMemory(this MemoryRecommendation recommendation) =>
        recommendation.RecommendedRamMb.HasValue && recommendation.RecommendedMaxRamMb.HasValue;
}

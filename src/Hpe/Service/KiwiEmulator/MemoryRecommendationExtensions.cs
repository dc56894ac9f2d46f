namespace Google.Hpe.Service.KiwiEmulator;

/// <summary>Judgements on a <see cref="MemoryRecommendation"/> made by the memory policies.</summary>
public static class MemoryRecommendationExtensions
{
    /// <summary>Whether the host can spare memory: policies leave the recommended sizes unset when it cannot.</summary>
    public static bool HasSufficientMemory(this MemoryRecommendation recommendation) =>
        recommendation.RecommendedRamMb.HasValue && recommendation.RecommendedMaxRamMb.HasValue;
}

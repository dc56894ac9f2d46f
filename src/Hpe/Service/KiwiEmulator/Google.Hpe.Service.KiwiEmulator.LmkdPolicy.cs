/*
 * Immutable settings that decide, from an OOM score, whether a process is killed at once or kept
 * alive.
 */
namespace Google.Hpe.Service.KiwiEmulator;

public record LmkdPolicy
{
    public bool EnableSignal { get; init; }

    public bool EnableNeverKill { get; init; }

    public int NeverKillThreshold { get; init; }

    public bool EnableAutoAcceptKill { get; init; }

    public int AutoAcceptKillThreshold { get; init; }

    public bool EnableScoreMetric { get; init; }

    /// <summary>
    /// Minimum-memory mode always kills; otherwise auto-accept must be on and the score must reach
    /// the threshold, e.g. threshold 900 and score 900 kills.
    /// </summary>
    public bool ShouldKillImmediately(int oomScore, bool isMinimumMemoryMode)
    {
        if (isMinimumMemoryMode)
        {
            return true;
        }
        return EnableAutoAcceptKill && oomScore >= AutoAcceptKillThreshold;
    }

    /// <summary>
    /// With never-kill on, scores at or below its threshold are kept; otherwise expandedMemory
    /// alone decides.
    /// </summary>
    public bool ShouldKeepAlive(int oomScore, bool expandedMemory)
    {
        if (EnableNeverKill && oomScore <= NeverKillThreshold)
        {
            return true;
        }
        return expandedMemory;
    }
}

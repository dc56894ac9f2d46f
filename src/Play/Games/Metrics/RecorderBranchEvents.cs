namespace Google.Play.Games.Metrics;

/// <summary>
/// The event codes of the system-utilization monitors.
/// </summary>
public static class RecorderBranchEvents
{
    /// <summary>The on-disk size of a monitored artifact.</summary>
    public const BattlestarEventCode DiskUsage256kArtifactSize = BattlestarEventCode.DiskUsage256kArtifactSize;
}

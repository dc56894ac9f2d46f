namespace Google.Play.Games.HardwareAssessor;

/// <summary>
/// The tier the assessment put the machine in.
/// </summary>
public sealed class MachineTierAssessment
{
    /// <summary>How well the machine can play games.</summary>
    public Tier MachineTier { get; init; }
}

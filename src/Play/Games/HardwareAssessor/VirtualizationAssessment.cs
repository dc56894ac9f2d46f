namespace Google.Play.Games.HardwareAssessor;

/// <summary>
/// What the assessment found about the machine's hardware virtualization.
/// </summary>
public sealed class VirtualizationAssessment
{
    /// <summary>Whether virtualization is on and supported.</summary>
    public VirtualizationRiskLevel VirtualizationState { get; init; }
}

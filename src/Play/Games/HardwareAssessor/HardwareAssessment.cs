namespace Google.Play.Games.HardwareAssessor;

/// <summary>
/// What an assessment of the machine's hardware found; a part is null when it was not assessed.
/// </summary>
public sealed class HardwareAssessment
{
    /// <summary>The machine's hardware.</summary>
    public SystemSpec? SystemSpec { get; init; }

    /// <summary>The machine's tier.</summary>
    public MachineTierAssessment? MachineTier { get; init; }

    /// <summary>
    /// The hypervisor the machine runs, or the one it has to turn on to run the emulator VM;
    /// None when not assessed.
    /// </summary>
    public HypervisorType CurrentOrDesiredHypervisor { get; init; }

    /// <summary>The machine's hardware virtualization.</summary>
    public VirtualizationAssessment? VirtualizationAssessment { get; init; }

    /// <summary>The emulator VM's requirements that the machine does not meet; empty when it meets them all.</summary>
    public IReadOnlyList<MinimumRequirementFailReason>? MinReqFailReasons { get; init; }
}

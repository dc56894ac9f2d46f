namespace Google.Play.Games.HardwareAssessor;

/// <summary>
/// A requirement of the emulator VM that the machine does not meet.
/// </summary>
public enum MinimumRequirementFailReason
{
    /// <summary>No reason given.</summary>
    Unspecified = 0,

    /// <summary>Fewer physical processor cores than the emulator VM needs.</summary>
    MinCpuCoresNotMet = 1,

    /// <summary>Fewer logical processors than the emulator VM runs games well with.</summary>
    IdealCpuCoresNotMet = 2,

    /// <summary>Less memory than the emulator VM needs.</summary>
    MinRamNotMet = 3,

    /// <summary>The hypervisor was turned on, but it can only be verified once Windows has restarted.</summary>
    HypervisorUnverifiedPastRestart = 4,
}

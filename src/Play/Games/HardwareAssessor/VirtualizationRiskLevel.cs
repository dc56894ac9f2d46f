namespace Google.Play.Games.HardwareAssessor;

/// <summary>
/// How well hardware virtualization, which the emulator VM needs, is set up on the machine.
/// </summary>
public enum VirtualizationRiskLevel
{
    /// <summary>Not assessed.</summary>
    Unknown = 0,

    /// <summary>Virtualization is on and supported.</summary>
    Secure = 1,

    /// <summary>Virtualization is on, but in a setup the emulator VM doesn't support.</summary>
    Warning = 2,

    /// <summary>Virtualization is off in the firmware (BIOS/UEFI) settings.</summary>
    Disabled = 3,
}

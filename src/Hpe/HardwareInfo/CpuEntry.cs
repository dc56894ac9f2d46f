namespace Google.Hpe.HardwareInfo;

/// <summary>
/// A CPU of the host (WMI Win32_Processor); a new entry is all zeros.
/// </summary>
public sealed class CpuEntry
{
    /// <summary>The processor's name and version.</summary>
    public string CpuVersion { get; init; } = "";

    /// <summary>The CPU's maker.</summary>
    public CpuManufacturer CpuManufacturer { get; init; }

    /// <summary>The number of physical cores.</summary>
    public uint NumCores { get; init; }

    /// <summary>The number of logical processors.</summary>
    public uint NumLogicalProcessors { get; init; }

    /// <summary>The clock speed when read, in MHz.</summary>
    public uint CurrentClockSpeedMhz { get; init; }

    /// <summary>The highest clock speed, in MHz.</summary>
    public uint MaxClockSpeedMhz { get; init; }

    /// <summary>
    /// The maker named by a Win32_Processor Manufacturer value: "GenuineIntel" is Intel, "AuthenticAMD" is AMD by its
    /// CPUID name, a name holding "AMD" is AMD; anything else is Uninitialized.
    /// </summary>
    public static CpuManufacturer ParseManufacturer(string? manufacturer) => manufacturer?.Trim() switch
    {
        "GenuineIntel" => CpuManufacturer.Intel,
        "AuthenticAMD" => CpuManufacturer.AuthenticAmd,
        { } m when m.Contains("Intel", System.StringComparison.OrdinalIgnoreCase) => CpuManufacturer.Intel,
        { } m when m.Contains("AMD", System.StringComparison.OrdinalIgnoreCase) => CpuManufacturer.Amd,
        _ => CpuManufacturer.Uninitialized,
    };
}

namespace Google.Hpe.HardwareInfo;

/// <summary>
/// The maker of the host's CPU, as the hardware information reports it.
/// </summary>
public enum CpuManufacturer
{
    /// <summary>Not read (yet), or the CPU information is unavailable.</summary>
    Uninitialized,

    /// <summary>An Intel CPU.</summary>
    Intel,

    /// <summary>An AMD CPU named by its maker's name.</summary>
    Amd,

    /// <summary>An AMD CPU named by its CPUID vendor string, "AuthenticAMD".</summary>
    AuthenticAmd,
}

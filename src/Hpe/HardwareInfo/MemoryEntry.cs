namespace Google.Hpe.HardwareInfo;

/// <summary>
/// A memory module of the host (WMI Win32_PhysicalMemory); a new entry is all zeros.
/// </summary>
public sealed class MemoryEntry
{
    /// <summary>The module's size in bytes.</summary>
    public ulong CapacityBytes { get; init; }

    /// <summary>The module's speed in MHz.</summary>
    public uint SpeedMhz { get; init; }
}

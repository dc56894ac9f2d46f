namespace Google.Hpe.HardwareInfo;

/// <summary>
/// Which Nexus driver package the graphics stack uses for a GPU adapter.
/// </summary>
public enum GpuFallbackType
{
    /// <summary>The adapter's installed driver ships its own package.</summary>
    None = 0,

    /// <summary>The installed driver ships none, so the package bundled with the program stands in for it.</summary>
    BundledDriverPackage = 1,
}

namespace Google.Hpe.HardwareInfo;

/// <summary>
/// A display adapter of the host as Windows reports it, with what the Vulkan driver tells about it.
/// </summary>
public readonly record struct GpuAdapter
{
    /// <summary>PCI vendor ID of AMD.</summary>
    public const uint AMD_VENDOR_ID = 0x1002;

    /// <summary>PCI vendor ID of NVIDIA.</summary>
    public const uint NVIDIA_VENDOR_ID = 0x10DE;

    /// <summary>PCI vendor ID of Intel.</summary>
    public const uint INTEL_VENDOR_ID = 0x8086;

    /// <summary>The adapter's name, e.g. "AMD Radeon RX 6600".</summary>
    public string Name { get; init; }

    /// <summary>The installed driver's version as Windows gives it, e.g. "31.0.21001.45002".</summary>
    public string DriverVersion { get; init; }

    /// <summary>The PCI vendor ID.</summary>
    public uint VendorId { get; init; }

    /// <summary>The PCI device ID.</summary>
    public uint DeviceId { get; init; }

    /// <summary>The adapter's locally unique identifier.</summary>
    public long Luid { get; init; }

    /// <summary>Whether the adapter is a discrete GPU; Unknown when Windows and Vulkan don't tell.</summary>
    public TriState Discrete { get; init; }

    /// <summary>The adapter's own video memory in bytes.</summary>
    public ulong DedicatedVideoMemory { get; init; }

    /// <summary>The system memory in bytes set aside for the adapter alone.</summary>
    public ulong DedicatedSystemMemory { get; init; }

    /// <summary>The Vulkan driver's view of the adapter; null when Vulkan doesn't report it.</summary>
    public VulkanDeviceProperties? DeviceProperties { get; init; }

    /// <summary>What the adapter can do beside another GPU of the host.</summary>
    public DualGraphicsCapability DualGraphicsCapability { get; init; }

    /// <summary>How current the installed driver is.</summary>
    public DriverCurrentnessStatus DriverCurrentness { get; init; }

    /// <summary>The Nexus driver package (CAB) the installed driver ships; null or empty when it ships none.</summary>
    public string? NexusCabFile { get; init; }

    /// <summary>
    /// Whether the Nexus stack falls back to the bundled driver package for this adapter, as
    /// <see cref="Nexus.GetCabPath"/> does when the driver ships no package.
    /// </summary>
    public GpuFallbackType FallbackType =>
        string.IsNullOrEmpty(NexusCabFile) ? GpuFallbackType.BundledDriverPackage : GpuFallbackType.None;

    /// <summary>Whether the adapter is an Intel GPU.</summary>
    public bool IsIntel => VendorId == INTEL_VENDOR_ID;

    /// <summary>Whether the adapter is an NVIDIA GPU.</summary>
    public bool IsNvidia => VendorId == NVIDIA_VENDOR_ID;

    /// <summary>Whether the adapter is an AMD GPU.</summary>
    public bool IsAmd => VendorId == AMD_VENDOR_ID;

    /// <summary>Whether the adapter is an AMD GPU of the RDNA architectures.</summary>
    public bool IsAmdRdnaDevice => IsAmd && IsRdnaGpu();

    /// <summary>Whether the adapter is an AMD GPU older than RDNA.</summary>
    public bool IsAmdPreRdnaDevice => IsAmd && !IsRdnaGpu();

    /// <summary>
    /// Whether the adapter is an AMD RDNA GPU: the Navi parts (device IDs 0x7310 up) and the RDNA integrated GPUs.
    /// </summary>
    public bool IsRdnaGpu() => Nexus.IsRdnaDeviceId(VendorId, DeviceId);

    /// <summary>Whether the Nexus graphics stack supports this GPU.</summary>
    public bool IsSupportedDevice() => Nexus.IsSupportedDevice(this);

    /// <summary>The GPU's maker: "AMD", "NVIDIA", "Intel" or "Unknown".</summary>
    public string GetGpuManufacturerString() => VendorId switch
    {
        AMD_VENDOR_ID => "AMD",
        NVIDIA_VENDOR_ID => "NVIDIA",
        INTEL_VENDOR_ID => "Intel",
        _ => "Unknown",
    };

    /// <summary>The GPU's maker, for AMD with its architecture: "AMD RDNA" or "AMD pre-RDNA".</summary>
    public string GetGpuManufacturerStringWithArchitecture() =>
        IsAmd ? $"AMD {(IsRdnaGpu() ? "RDNA" : "pre-RDNA")}" : GetGpuManufacturerString();

    /// <summary>
    /// How current an adapter's driver is against the versions the GPU's maker recommends.
    /// </summary>
    public enum DriverCurrentnessStatus
    {
        /// <summary>Not known.</summary>
        Unknown,

        /// <summary>The driver is current.</summary>
        UP_TO_DATE,

        /// <summary>A newer driver is recommended.</summary>
        UPDATE_RECOMMENDED,

        /// <summary>A newer driver is strongly recommended.</summary>
        STRONGLY_UPDATE_RECOMMENDED,

        /// <summary>The driver is older than the lowest version that works.</summary>
        BELOW_MINIMUM,
    }
}

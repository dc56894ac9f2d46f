namespace Google.Hpe.HardwareInfo.Vulkan;

/// <summary>
/// Why the host's Vulkan support falls short; recorded as a number.
/// </summary>
public enum UnsupportedReason
{
    /// <summary>Vulkan is supported.</summary>
    None = 0,

    /// <summary>No Vulkan device was reported: no driver, or the GPU check failed.</summary>
    NoVulkanDevice = 1,

    /// <summary>Vulkan devices were found, but none can run guest ANGLE.</summary>
    GuestAngleUnsupported = 2,
}

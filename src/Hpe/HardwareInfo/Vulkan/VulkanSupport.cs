using System.Collections.Generic;
using System.Linq;

namespace Google.Hpe.HardwareInfo.Vulkan;

/// <summary>
/// Whether the host's Vulkan drivers can carry the emulator's Vulkan graphics stacks, and if not, why.
/// </summary>
/// <param name="SupportLevel">How far Vulkan is supported.</param>
/// <param name="UnsupportedReason">Why it is not; None when it is.</param>
public sealed record VulkanSupport(SupportLevel SupportLevel, UnsupportedReason UnsupportedReason)
{
    /// <summary>
    /// Judges the devices the GPU check reported: supported when one of them can run guest ANGLE.
    /// </summary>
    public static VulkanSupport FromDevices(IEnumerable<VulkanDeviceProperties> devices)
    {
        var list = devices.ToList();
        if (list.Count == 0)
        {
            return new VulkanSupport(SupportLevel.NotSupported, UnsupportedReason.NoVulkanDevice);
        }

        return list.Any(d => d.GuestAngleSupported)
            ? new VulkanSupport(SupportLevel.Supported, UnsupportedReason.None)
            : new VulkanSupport(SupportLevel.NotSupported, UnsupportedReason.GuestAngleUnsupported);
    }
}

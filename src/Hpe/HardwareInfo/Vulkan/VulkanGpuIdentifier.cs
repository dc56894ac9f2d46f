using System;

namespace Google.Hpe.HardwareInfo.Vulkan;

/// <summary>
/// The GPU the renderer would pick, named by its Vulkan device and driver UUIDs.
/// </summary>
public sealed class VulkanGpuIdentifier
{
    /// <summary>The device UUID.</summary>
    public byte[] DeviceVals { get; init; } = Array.Empty<byte>();

    /// <summary>The driver UUID.</summary>
    public byte[] DriverVals { get; init; } = Array.Empty<byte>();

    public override string ToString() =>
        $"device {Convert.ToHexString(DeviceVals)}, driver {Convert.ToHexString(DriverVals)}";
}

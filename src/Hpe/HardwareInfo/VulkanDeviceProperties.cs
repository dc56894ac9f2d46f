namespace Google.Hpe.HardwareInfo;

/// <summary>
/// What the host's Vulkan driver reports about one physical device.
/// </summary>
public sealed class VulkanDeviceProperties
{
    /// <summary>The PCI vendor ID.</summary>
    public uint VendorId { get; init; }

    /// <summary>The PCI device ID.</summary>
    public uint DeviceId { get; init; }

    /// <summary>The device's name as the driver gives it.</summary>
    public string DeviceName { get; init; } = "";

    /// <summary>The driver's own version number.</summary>
    public uint DriverVersion { get; init; }

    /// <summary>The identifiers that tie this device to a Windows adapter and to the renderer's choice.</summary>
    public VulkanUniqueIdentifier? UniqueIdentifier { get; init; }

    /// <summary>Whether the device is a discrete GPU.</summary>
    public bool Discrete { get; init; }

    /// <summary>Whether the device is preferred for rendering.</summary>
    public bool Preferred { get; init; }

    /// <summary>Whether the device can run guest ANGLE.</summary>
    public bool GuestAngleSupported { get; init; }

    /// <summary>Whether VK_EXT_shader_atomic_float2 is supported.</summary>
    public bool VkExtShaderAtomicFloat2Supported { get; init; }

    /// <summary>Whether the guest may use compressed textures with Nexus on this device.</summary>
    public bool GuestCompressionSupportedForNexus { get; init; }

    /// <summary>Whether timeline semaphores are supported.</summary>
    public bool TimelineSemaphoreSupported { get; init; }

    /// <summary>
    /// The identifiers of a Vulkan device (VkPhysicalDeviceIDProperties).
    /// </summary>
    /// <param name="Luid">The Windows adapter LUID.</param>
    /// <param name="DeviceUuidBytes">The device UUID.</param>
    /// <param name="DriverUuidBytes">The driver UUID.</param>
    /// <param name="DriverInfo">The driver's description.</param>
    public sealed record VulkanUniqueIdentifier(
        long Luid, byte[] DeviceUuidBytes, byte[] DriverUuidBytes, string? DriverInfo)
    {
        /// <summary>The device UUID.</summary>
        public VulkanUuid DeviceUuid => new(DeviceUuidBytes);

        /// <summary>The driver UUID.</summary>
        public VulkanUuid DriverUuid => new(DriverUuidBytes);
    }

    /// <summary>A Vulkan UUID (VK_UUID_SIZE bytes).</summary>
    public sealed record VulkanUuid(byte[] Uuid)
    {
        /// <summary>
        /// The UUID as a JSON string of its bytes in lowercase hex, e.g. "00ff...", which holds no
        /// comma, so it can stand in a comma-separated emulator argument.
        /// </summary>
        public string ToJson() => $"\"{Convert.ToHexString(Uuid).ToLowerInvariant()}\"";
    }
}

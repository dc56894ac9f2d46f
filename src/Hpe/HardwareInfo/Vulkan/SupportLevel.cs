namespace Google.Hpe.HardwareInfo.Vulkan;

/// <summary>
/// How far the host's Vulkan drivers support the emulator's Vulkan graphics stacks.
/// </summary>
public enum SupportLevel
{
    /// <summary>Vulkan can't be used.</summary>
    None = 0,

    /// <summary>Vulkan can't be used, by its other name.</summary>
    NotSupported = None,

    /// <summary>A Vulkan device can run guest ANGLE.</summary>
    Supported = 1,
}

using Google.Play.Games.Service.Phenotype;

namespace Google.Play.Games.Metrics;

/// <summary>
/// What each graphics stack means for the host and for the launch records.
/// </summary>
public static class GraphicsApiTypeExtensions
{
    /// <summary>
    /// Whether the emulator process renders through the host's Vulkan loader: guest ANGLE and Nexus do, host ANGLE
    /// (Direct3D 11) does not.
    /// </summary>
    public static bool HostUsesVulkan(this GraphicsApiType graphicsApiType) =>
        graphicsApiType is GraphicsApiType.Vulkan or GraphicsApiType.Nexus or GraphicsApiType.Dx11Dxvk;

    /// <summary>
    /// The stack as a launch configuration records it: host ANGLE as Direct3D, guest ANGLE, Nexus and DXVK as
    /// Vulkan, the guest's own virtio GPU as GL.
    /// </summary>
    public static LaunchConfiguration.Types.GraphicsStack ToLaunchConfigurationGraphicsStack(
        this GraphicsApiType graphicsApiType) =>
        graphicsApiType switch
        {
            GraphicsApiType.Graphene => LaunchConfiguration.Types.GraphicsStack.Dx,
            GraphicsApiType.Vulkan or GraphicsApiType.Nexus or GraphicsApiType.Dx11Dxvk =>
                LaunchConfiguration.Types.GraphicsStack.Vk,
            GraphicsApiType.GraphicsApiTypeVulkanFuchsiaNativePcVirtioGpu => LaunchConfiguration.Types.GraphicsStack.Gl,
            _ => LaunchConfiguration.Types.GraphicsStack.Unknown,
        };

    /// <summary>
    /// A short description of the stack for the logs.
    /// </summary>
    public static string GetDescription(this GraphicsApiType graphicsApiType) =>
        graphicsApiType switch
        {
            GraphicsApiType.Graphene => "host ANGLE (Direct3D 11)",
            GraphicsApiType.Vulkan => "guest ANGLE (Vulkan)",
            GraphicsApiType.Nexus => "Nexus (native Vulkan driver)",
            GraphicsApiType.Dx11Dxvk => "Direct3D 11 over Vulkan (DXVK)",
            GraphicsApiType.GraphicsApiTypeVulkanFuchsiaNativePcVirtioGpu => "guest Vulkan (virtio GPU)",
            _ => "unspecified",
        };
}

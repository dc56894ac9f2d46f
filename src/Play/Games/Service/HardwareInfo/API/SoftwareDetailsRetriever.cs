using System.Threading.Tasks;
using Google.Hpe.HardwareInfo;

namespace Google.Play.Games.Service.HardwareInfo.API;

/// <summary>
/// Gathers the host software that affects the emulator's graphics into the text that metrics
/// carry as their Vulkan details.
/// </summary>
public static class SoftwareDetailsRetriever
{
    /// <summary>
    /// The Vulkan implicit layers installed on the host, comma-separated and sorted, as last read
    /// by <paramref name="vulkanLayerInfo"/>; empty when there is no layer info.
    /// </summary>
    public static Task<string> GetSoftwareDetailsAsync(VulkanLayerInfo? vulkanLayerInfo) =>
        Task.FromResult(vulkanLayerInfo == null
            ? ""
            : "implicit_layers=" + string.Join(",", vulkanLayerInfo.EnableableInstalledLayersNames));
}

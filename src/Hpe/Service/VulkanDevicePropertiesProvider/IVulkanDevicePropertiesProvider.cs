using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.HardwareInfo;
using Google.Hpe.HardwareInfo.Vulkan;

namespace Google.Hpe.Service.VulkanDevicePropertiesProvider
{
    /// <summary>
    /// Asks the GPU-check process what the host's Vulkan drivers report.
    /// </summary>
    public interface IVulkanDevicePropertiesProvider
    {
        /// <summary>The GPU the renderer would pick.</summary>
        Task<VulkanGpuIdentifier> GetBestRenderingGpuAsync(CancellationToken cancellationToken);

        /// <summary>The Vulkan devices; empty when the check fails.</summary>
        Task<IEnumerable<VulkanDeviceProperties>> GetVulkanDevicePropertiesAsync(CancellationToken cancellationToken);
    }
}

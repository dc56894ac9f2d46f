using System.Collections.Generic;

namespace Google.Hpe.HardwareInfo;

/// <summary>
/// Knows the Vulkan implicit layers installed on this machine and the environment variables that
/// turn them off for the processes this program starts.
/// </summary>
public interface IVulkanLayerInfo
{
    /// <summary>
    /// Reads the installed Vulkan implicit layers and sets this process's environment variables so
    /// that they are disabled; child processes inherit them. Called once at launch.
    /// </summary>
    void InitAndSetEnvironmentVariablesToDisableVulkanLayers();

    /// <summary>Reads the installed Vulkan implicit layers again.</summary>
    void Refresh();

    /// <summary>
    /// The environment changes that leave on only the installed layers named in
    /// <paramref name="enabledLayerNames"/> and turn all others off.
    /// </summary>
    VulkanLayerEnvVariables GetEnvVariables(IEnumerable<string> enabledLayerNames);
}

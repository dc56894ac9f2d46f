namespace Google.Hpe.HardwareInfo;

/// <summary>
/// Knows the Vulkan layers installed on this machine and the environment variables that turn them
/// off for the processes this program starts.
/// </summary>
public interface IVulkanLayerInfo
{
    /// <summary>
    /// Reads the installed Vulkan layers and sets this process's environment variables so that the
    /// layers are disabled; child processes inherit them. Called once at launch.
    /// </summary>
    void InitAndSetEnvironmentVariablesToDisableVulkanLayers();
}

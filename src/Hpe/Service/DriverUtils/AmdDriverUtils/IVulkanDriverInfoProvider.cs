namespace Google.Hpe.Service.DriverUtils.AmdDriverUtils;

/// <summary>
/// Knows where the installed graphics drivers' Vulkan driver files are.
/// </summary>
public interface IVulkanDriverInfoProvider
{
    /// <summary>
    /// Sets this process's environment variables so that Vulkan finds the driver files of installed
    /// drivers that are missing from the registry; child processes inherit them. Called once at
    /// launch.
    /// </summary>
    void SetEnvVariablesForMissingDrivers();
}

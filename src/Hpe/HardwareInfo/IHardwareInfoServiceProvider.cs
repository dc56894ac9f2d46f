using Jab;

namespace Google.Hpe.HardwareInfo
{
    /// <summary>
    /// Registrations of the hardware information area.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(IVulkanLayerInfo), typeof(VulkanLayerInfo))]
    [Singleton(typeof(IDriveInfoModule), typeof(DriveInfoModule))]
    public interface IHardwareInfoServiceProvider
    {
    }
}

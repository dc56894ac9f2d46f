using Google.Hpe.Service.DriverUtils.AmdDriverUtils;
using Jab;

namespace Google.Hpe.Service.DriverUtils
{
    /// <summary>
    /// Registrations of the graphics driver helpers.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(IVulkanDriverInfoProvider), typeof(VulkanDriverInfoProvider))]
    public interface IDriverUtilsServiceProvider
    {
    }
}

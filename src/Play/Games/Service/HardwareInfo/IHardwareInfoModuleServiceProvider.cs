using Google.Play.Games.Service.HardwareInfo.API;
using Jab;

namespace Google.Play.Games.Service.HardwareInfo;

/// <summary>
/// Registration of the hardware information module (the host's display adapters and Vulkan support), which the system
/// utilization monitor, the GPU driver nudges and the tray icon ask.
/// </summary>
[ServiceProviderModule]
[Singleton(typeof(IHardwareInfoModule), typeof(HardwareInfoModule))]
public interface IHardwareInfoModuleServiceProvider
{
}

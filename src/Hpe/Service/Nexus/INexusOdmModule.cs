using System.Threading.Tasks;
using Google.Hpe.HardwareInfo;
using Google.Hpe.Scoping;
using Google.Hpe.Service.KiwiEmulator;

namespace Google.Hpe.Service.Nexus;

/// <summary>
/// Defines the interface for the NexusOdmModule.
/// </summary>
public interface INexusOdmModule
{
    /// <summary>
    /// Gets the ODM controller in the relevant scope; it is async-disposable, so its owner must
    /// dispose it.
    /// </summary>
    Scoped<INexusOdmController> Controller { get; }

    /// <summary>
    /// Gets an EmulatorDiskSetting to be used during emulator start up.
    /// </summary>
    Task<EmulatorDiskSetting> GetEmulatorDiskSettingAsync(GpuAdapter? gpuAdapter);
}

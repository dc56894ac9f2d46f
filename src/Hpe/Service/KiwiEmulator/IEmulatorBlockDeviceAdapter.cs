using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.SystemSettings;

namespace Google.Hpe.Service.KiwiEmulator
{
    /// <summary>
    /// Adapts code from system settings module which may fail/throw to an
    /// EmulatorDiskSetting object.
    /// </summary>
    public interface IEmulatorBlockDeviceAdapter : IScopeHosted
    {
        /// <summary>
        /// Attempts to retrieve the emulator disk setting from system settings module.
        /// </summary>
        Task<EmulatorDiskSetting> GetOdmFileSystemAsync(
            Play.Games.Metrics.GraphicsApiType graphicsApiType, HardwareInfo.GpuAdapter? gpu, string userdataDir,
            bool overlapped, long? ioConcurrency);
    }
}

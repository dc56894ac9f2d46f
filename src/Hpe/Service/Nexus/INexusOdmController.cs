using System;
using System.Threading.Tasks;
using Google.Hpe.HardwareInfo;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.Nexus;

/// <summary>
/// Defines the NexusOdmController.
/// </summary>
public interface INexusOdmController : IAsyncDisposable
{
    /// <summary>
    /// Deletes old ODM files that were cached in disk in a best-effort manner.
    /// Files currently in use by a running guest will be skipped.
    /// </summary>
    Task DeleteOldOdmFilesAsync(System.Threading.CancellationToken cancellationToken);

    /// <summary>
    /// Gets an EmulatorDiskSetting to be used during emulator start up.
    /// </summary>
    Task<EmulatorDiskSetting> GetEmulatorDiskSettingAsync(GpuAdapter? gpuAdapter);
}

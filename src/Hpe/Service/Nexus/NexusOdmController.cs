using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.HardwareInfo;
using Google.Hpe.Scoping;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.Phenotype;

namespace Google.Hpe.Service.Nexus;

/// <summary>
/// Keeps the ODM images of the Nexus graphics stack cached on disk, one folder per driver package (the package's
/// path and write time), so that a new driver's image never overwrites one a running guest still reads. The image
/// itself is verified and extracted by the <see cref="IEmulatorBlockDeviceAdapter"/>; images of other drivers are
/// deleted as old.
/// </summary>
public sealed class NexusOdmController : ScopeHosted, INexusOdmController
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    private readonly IEmulatorBlockDeviceAdapter _blockDeviceAdapter;
    private readonly IPhenotypeFlagsController _flagsController;
    private readonly string _vendorRootDir;
    private readonly string _odmCacheDir;

    // Serializes extraction and deletion, so a clean-up never removes a folder an image is being extracted into.
    private readonly SemaphoreSlim _gate = new(1, 1);
    private string? _currentImageDir;

    /// <param name="blockDeviceAdapter">Verifies and extracts the image of a driver package and opens it.</param>
    /// <param name="flagsController">The flags that say how the guest does I/O on the image.</param>
    /// <param name="vendorRootDir">The root of the bundled driver packages.</param>
    /// <param name="odmCacheDir">The folder that holds one folder of cached image per driver package.</param>
    public NexusOdmController(IEmulatorBlockDeviceAdapter blockDeviceAdapter,
        IPhenotypeFlagsController flagsController, string vendorRootDir, string odmCacheDir)
    {
        _blockDeviceAdapter = Host(Require.NotNull(blockDeviceAdapter));
        _flagsController = Require.NotNull(flagsController);
        _vendorRootDir = vendorRootDir;
        _odmCacheDir = Require.NotNull(odmCacheDir);
    }

    /// <summary>
    /// Returns null when no GPU is given, the GPU has no driver package or the image fails to verify or extract.
    /// </summary>
    public async Task<EmulatorDiskSetting> GetEmulatorDiskSettingAsync(GpuAdapter? gpuAdapter)
    {
        var cabPath = gpuAdapter.HasValue ? HardwareInfo.Nexus.GetCabPath(gpuAdapter.Value, _vendorRootDir) : null;
        if (string.IsNullOrEmpty(cabPath))
        {
            _log.Error($"No Nexus driver package for the GPU {gpuAdapter?.Name}; no odm image.");
            return null!;
        }

        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var imageDir = Path.Combine(_odmCacheDir, GetDriverKey(cabPath));
            Directory.CreateDirectory(imageDir);
            // The image in use is this driver's from now on, even if this extraction fails, so the image of the
            // driver before it is old.
            _currentImageDir = imageDir;
            var feature = _flagsController.Flags.KiwiEmulatorFeature;
            return await _blockDeviceAdapter.GetOdmFileSystemAsync(GraphicsApiType.Nexus, gpuAdapter, imageDir,
                feature.EnableHostOverlappedIo, feature.IoConcurrency).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Deletes the cached image of every driver but the one last handed out. An image a running guest holds open
    /// can't be deleted and is skipped; it goes at a later clean-up.
    /// </summary>
    public async Task DeleteOldOdmFilesAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await Task.Run(() =>
            {
                if (!Directory.Exists(_odmCacheDir))
                {
                    return;
                }

                foreach (var imageDir in Directory.EnumerateDirectories(_odmCacheDir))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (string.Equals(imageDir, _currentImageDir, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    try
                    {
                        Directory.Delete(imageDir, recursive: true);
                        _log.Info($"Deleted old odm image folder {imageDir}");
                    }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                    {
                        _log.Warn($"Skipped old odm image folder {imageDir}, still in use: {e.Message}");
                    }
                }
            }, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Waits for an extraction or clean-up under way to end; the controller takes no more after it.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        _gate.Dispose();
    }

    /// <summary>
    /// Names the folder of a driver package's image after the package's full path and write time, as the driver
    /// manager tells one package from its replacement.
    /// </summary>
    private static string GetDriverKey(string cabPath)
    {
        var identity = $"{Path.GetFullPath(cabPath).ToUpperInvariant()}|{File.GetLastWriteTimeUtc(cabPath).Ticks}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity)))[..16];
    }
}

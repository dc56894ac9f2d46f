using Google.Hpe.HardwareInfo;
using Google.Hpe.Scoping;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Service.Phenotype;
using Google.Play.Games.Metrics;
using Xunit;

namespace Google.Hpe.Service.Nexus.Tests;

public sealed class NexusOdmControllerTests
{
    /// <summary>Extracts an image as the block device adapter would, into the folder it is given.</summary>
    private sealed class ExtractingAdapter : ScopeHosted, IEmulatorBlockDeviceAdapter
    {
        public Task<EmulatorDiskSetting> GetOdmFileSystemAsync(GraphicsApiType graphicsApiType, GpuAdapter? gpu,
            string userdataDir, bool overlapped, long? ioConcurrency)
        {
            var image = Path.Combine(userdataDir, "odm.img");
            File.WriteAllText(image, gpu!.Value.NexusCabFile);
            return Task.FromResult(EmulatorDiskSetting.Create(image, sparse: false, readOnly: true));
        }
    }

    [Fact]
    public async Task CleanUpDeletesTheImagesOfEveryDriverButTheOneInUse()
    {
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            var cache = Path.Combine(dir.FullName, "odm");
            var leftover = Directory.CreateDirectory(Path.Combine(cache, "earlier-run")).FullName;
            File.WriteAllText(Path.Combine(leftover, "odm.img"), "old");
            var oldCab = Path.Combine(dir.FullName, "old.cab");
            var newCab = Path.Combine(dir.FullName, "new.cab");
            File.WriteAllText(oldCab, "driver 1");
            File.WriteAllText(newCab, "driver 2");
            var flags = new PhenotypeFlagsController(
                new PhenotypeFlagsOverrides(new PhenotypeFlagsOverridesReader(), null, null));
            await using var controller = new NexusOdmController(new ExtractingAdapter(), flags, "", cache);

            var oldImage = (await controller.GetEmulatorDiskSettingAsync(new GpuAdapter { NexusCabFile = oldCab }))
                .Path;
            // The same driver package keeps its folder.
            Assert.Equal(oldImage,
                (await controller.GetEmulatorDiskSettingAsync(new GpuAdapter { NexusCabFile = oldCab })).Path);
            var newImage = (await controller.GetEmulatorDiskSettingAsync(new GpuAdapter { NexusCabFile = newCab }))
                .Path;
            Assert.NotEqual(Path.GetDirectoryName(oldImage), Path.GetDirectoryName(newImage));

            await controller.DeleteOldOdmFilesAsync(CancellationToken.None);

            Assert.Equal(new[] { Path.GetDirectoryName(newImage) }, Directory.GetDirectories(cache));
            Assert.Equal(newCab, File.ReadAllText(newImage));
            // No GPU, no package: no image.
            Assert.Null(await controller.GetEmulatorDiskSettingAsync(null));
        }
        finally
        {
            dir.Delete(true);
        }
    }
}

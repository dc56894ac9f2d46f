using System;
using System.IO;
using Google.Hpe.HardwareInfo;
using Xunit;
using NexusRules = Google.Hpe.HardwareInfo.Nexus;

namespace Google.Hpe.Service.Tests.HardwareInfo;

public sealed class NexusTests
{
    private const uint Navi23 = 0x73FF;
    private const uint Polaris10 = 0x67DF;

    private static GpuAdapter Amd(uint deviceId, string driverVersion, long luid = 1, TriState discrete = TriState.On,
        ulong vram = 0, string? cab = "builtin.cab") =>
        new()
        {
            Name = "AMD Radeon", VendorId = GpuAdapter.AMD_VENDOR_ID, DeviceId = deviceId,
            DriverVersion = driverVersion, Luid = luid, Discrete = discrete, DedicatedVideoMemory = vram,
            NexusCabFile = cab,
        };

    private static NexusRules.GpuSpec RdnaBuiltIn(string min = "31.0.20000.0", string denyList = "") =>
        new(GpuAdapter.AMD_VENDOR_ID, isBuiltIn: true, isRdna: true, new Version(min), new NexusRules.DenyListWithRanges(denyList));

    [Fact]
    public void TellsRdnaAndSupportedAmdFamiliesApart()
    {
        Assert.True(Amd(Navi23, "1.0").IsRdnaGpu());
        Assert.True(Amd(0x1681, "1.0").IsAmdRdnaDevice);
        Assert.True(Amd(Polaris10, "1.0").IsAmdPreRdnaDevice);
        Assert.False(new GpuAdapter { VendorId = GpuAdapter.NVIDIA_VENDOR_ID, DeviceId = Navi23 }.IsRdnaGpu());

        Assert.True(Amd(Navi23, "1.0").IsSupportedDevice());
        Assert.True(Amd(Polaris10, "1.0").IsSupportedDevice());
        Assert.False(Amd(0x6798, "1.0").IsSupportedDevice()); // Tahiti, an older GCN part
        Assert.Equal("AMD pre-RDNA", Amd(Polaris10, "1.0").GetGpuManufacturerStringWithArchitecture());
    }

    [Fact]
    public void DenyListHoldsSingleVersionsAndInclusiveRanges()
    {
        var denyList = new NexusRules.DenyListWithRanges(" 31.0.1.5 , 31.0.2.0-31.0.2.9, garbage, ,1-x");

        Assert.True(denyList.Contains(new Version("31.0.1.5")));
        Assert.False(denyList.Contains(new Version("31.0.1.6")));
        Assert.True(denyList.Contains(new Version("31.0.2.0")));
        Assert.True(denyList.Contains(new Version("31.0.2.9")));
        Assert.False(denyList.Contains(new Version("31.0.2.10")));
        Assert.False(new NexusRules.DenyListWithRanges(null).Contains(new Version("1.0")));
    }

    [Fact]
    public void DriverMustReachTheMinimumStayOffTheDenyListAndBringItsPackage()
    {
        var specs = new[] { RdnaBuiltIn(denyList: "31.0.21000.1") };

        Assert.True(NexusRules.IsDriverCompatible(Amd(Navi23, "31.0.20000.0"), specs, "", NexusRules.MatchLevel.Driver, false));
        Assert.False(NexusRules.IsDriverCompatible(Amd(Navi23, "31.0.19999.9"), specs, "", NexusRules.MatchLevel.Driver, false));
        Assert.False(NexusRules.IsDriverCompatible(Amd(Navi23, "31.0.21000.1"), specs, "", NexusRules.MatchLevel.Driver, false));
        Assert.False(NexusRules.IsDriverCompatible(Amd(Navi23, "not a version"), specs, "", NexusRules.MatchLevel.Driver, false));
        Assert.False(NexusRules.IsDriverCompatible(Amd(Navi23, "31.0.20000.0", cab: null), specs, "", NexusRules.MatchLevel.Driver, false));

        // The vendor level ignores the driver but still needs the spec's architecture.
        Assert.True(NexusRules.IsDriverCompatible(Amd(Navi23, "1.0", cab: null), specs, "", NexusRules.MatchLevel.Vendor, false));
        Assert.False(NexusRules.IsDriverCompatible(Amd(Polaris10, "31.0.20000.0"), specs, "", NexusRules.MatchLevel.Vendor, false));
    }

    [Fact]
    public void BundledSpecNeedsItsPackageUnderTheVendorRootWhenFilesAreChecked()
    {
        var vendorRoot = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var specs = new[]
            {
                new NexusRules.GpuSpec(GpuAdapter.AMD_VENDOR_ID, isBuiltIn: false, isRdna: false, new Version("1.0"),
                    new NexusRules.DenyListWithRanges("")),
            };
            var gpu = Amd(Polaris10, "31.0.1.0", cab: null);

            Assert.True(NexusRules.IsDriverCompatible(gpu, specs, vendorRoot, NexusRules.MatchLevel.Driver, false));
            Assert.False(NexusRules.IsDriverCompatible(gpu, specs, vendorRoot, NexusRules.MatchLevel.Driver, true));
            Assert.Null(NexusRules.GetCabPath(gpu, vendorRoot));

            var cab = Path.Combine(vendorRoot, "umd", "amd", "pre-rdna", "odm.cab");
            Directory.CreateDirectory(Path.GetDirectoryName(cab)!);
            File.WriteAllText(cab, "");
            Assert.True(NexusRules.IsDriverCompatible(gpu, specs, vendorRoot, NexusRules.MatchLevel.Driver, true));
            Assert.Equal(cab, NexusRules.GetCabPath(gpu, vendorRoot));
        }
        finally
        {
            Directory.Delete(vendorRoot, true);
        }
    }

    [Fact]
    public void BestRenderingGpuPrefersTheOverrideThenDiscreteThenMoreVideoMemory()
    {
        var specs = new[] { RdnaBuiltIn() };
        var integrated = Amd(0x1681, "31.0.20000.0", luid: 1, discrete: TriState.Off, vram: 8);
        var small = Amd(Navi23, "31.0.20000.0", luid: 2, vram: 4);
        var big = Amd(Navi23, "31.0.20000.0", luid: 3, vram: 16);
        var tooOld = Amd(Navi23, "1.0", luid: 4, vram: 32);
        var adapters = new[] { integrated, small, big, tooOld };

        Assert.Equal(big, NexusRules.GetBestRenderingGpu(adapters, specs, null, "", NexusRules.MatchLevel.Driver));
        Assert.Equal(integrated, NexusRules.GetBestRenderingGpu(adapters, specs, 1, "", NexusRules.MatchLevel.Driver));
        Assert.Equal(big, NexusRules.GetBestRenderingGpu(adapters, specs, 4, "", NexusRules.MatchLevel.Driver));
        Assert.Equal(tooOld, NexusRules.GetBestRenderingGpu(adapters, specs, 4, "", NexusRules.MatchLevel.Vendor));
        Assert.Null(NexusRules.GetBestRenderingGpu(new[] { tooOld }, specs, null, "", NexusRules.MatchLevel.Driver));
    }
}

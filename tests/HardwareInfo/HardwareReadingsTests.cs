using System;
using Google.Hpe.HardwareInfo;
using Google.Hpe.HardwareInfo.Vulkan;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.Phenotype;
using Xunit;

namespace Google.Hpe.Service.Tests.HardwareInfo;

public sealed class HardwareReadingsTests
{
    [Fact]
    public void VulkanIsSupportedOnlyWhenADeviceCanRunGuestAngle()
    {
        Assert.Equal(new VulkanSupport(SupportLevel.NotSupported, UnsupportedReason.NoVulkanDevice),
            VulkanSupport.FromDevices(Array.Empty<VulkanDeviceProperties>()));
        Assert.Equal(new VulkanSupport(SupportLevel.None, UnsupportedReason.GuestAngleUnsupported),
            VulkanSupport.FromDevices(new[] { new VulkanDeviceProperties() }));
        Assert.Equal(new VulkanSupport(SupportLevel.Supported, UnsupportedReason.None),
            VulkanSupport.FromDevices(new[]
            {
                new VulkanDeviceProperties(), new VulkanDeviceProperties { GuestAngleSupported = true },
            }));
    }

    [Fact]
    public void ReadsTheCpuMakerAndTheWindowsVersionFromWmiStrings()
    {
        Assert.Equal(CpuManufacturer.Intel, CpuEntry.ParseManufacturer("GenuineIntel"));
        Assert.Equal(CpuManufacturer.AuthenticAmd, CpuEntry.ParseManufacturer(" AuthenticAMD "));
        Assert.Equal(CpuManufacturer.Amd, CpuEntry.ParseManufacturer("Advanced Micro Devices (AMD)"));
        Assert.Equal(CpuManufacturer.Uninitialized, CpuEntry.ParseManufacturer(null));

        Assert.Equal(new Google.Hpe.HardwareInfo.OperatingSystem("Windows", 10, 0, 22631),
            Google.Hpe.HardwareInfo.OperatingSystem.FromWmi("Windows", "10.0.22631"));
        Assert.Equal(new Google.Hpe.HardwareInfo.OperatingSystem("", 10, 0, 0),
            Google.Hpe.HardwareInfo.OperatingSystem.FromWmi(null, "10.x"));
    }

    [Fact]
    public void UnpacksTheDriverVersionDxgiReportsInFourSixteenBitParts()
    {
        long packed = (31L << 48) | (0L << 32) | (21001L << 16) | 45002L;
        Assert.Equal("31.0.21001.45002", Google.Play.Games.Service.HardwareInfo.DxgiAdapters.FormatDriverVersion(packed));
        Assert.Equal("65535.1.2.3",
            Google.Play.Games.Service.HardwareInfo.DxgiAdapters.FormatDriverVersion(unchecked((long)0xFFFF000100020003UL)));
    }

    [Fact]
    public void GraphicsStacksCarryTheirCallersNamesAndHostApis()
    {
        Assert.Equal(GraphicsApiType.Graphene, GraphicsApiType.GraphicsApiTypeAngleHost);
        Assert.Equal(GraphicsApiType.Graphene, GraphicsApiType.Direct3D11);
        Assert.Equal(GraphicsApiType.Vulkan, GraphicsApiType.GraphicsApiTypeAngleGuest);
        Assert.Equal(GraphicsApiType.Nexus, GraphicsApiType.GraphicsApiVkNexus);
        Assert.Equal(GraphicsApiType.Vulkan, GraphicsApiType.Hardware);

        Assert.False(GraphicsApiType.Graphene.HostUsesVulkan());
        Assert.True(GraphicsApiType.Vulkan.HostUsesVulkan());
        Assert.True(GraphicsApiType.Nexus.HostUsesVulkan());
        Assert.Equal(LaunchConfiguration.Types.GraphicsStack.Dx, GraphicsApiType.Gles.ToLaunchConfigurationGraphicsStack());
        Assert.Equal(LaunchConfiguration.Types.GraphicsStack.Vk, GraphicsApiType.Nexus.ToLaunchConfigurationGraphicsStack());
        Assert.Equal(LaunchConfiguration.Types.GraphicsStack.Unknown,
            GraphicsApiType.Unspecified.ToLaunchConfigurationGraphicsStack());
    }
}

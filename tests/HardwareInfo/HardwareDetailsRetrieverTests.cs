using System.Linq;
using Google.Hpe.HardwareInfo;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.HardwareInfo.API;
using Xunit;

namespace Google.Hpe.Service.Tests.HardwareInfo;

public class HardwareDetailsRetrieverTests
{
    [Fact]
    public void RenderingGpuCarriesThePrimaryCurrentnessAndTheOthersSecondaryOnes()
    {
        var rendering = new GpuAdapter
        {
            Name = "dGPU", DriverVersion = "31.0", VendorId = GpuAdapter.NVIDIA_VENDOR_ID, Luid = 2,
            DedicatedVideoMemory = 8, DriverCurrentness = GpuAdapter.DriverCurrentnessStatus.BELOW_MINIMUM,
        };
        var other = new GpuAdapter
        {
            Name = "iGPU", DriverVersion = "30.0", VendorId = GpuAdapter.INTEL_VENDOR_ID, Luid = 1,
            DriverCurrentness = GpuAdapter.DriverCurrentnessStatus.UP_TO_DATE,
        };

        var gpus = HardwareDetailsRetriever.GetGpusWithDriverCurrentness(rendering, new[] { other, rendering })
            .ToList();

        Assert.Equal(HwDetails.Types.Gpu.GpuDriverCurrentnessOneofCase.SecondaryDriverCurrentness,
            gpus[0].GpuDriverCurrentnessCase);
        Assert.Equal(GraphicsDriverCurrentness.UpToDate, gpus[0].SecondaryDriverCurrentness);
        Assert.Equal("Intel", gpus[0].GpuManufacturer);
        Assert.Equal(HwDetails.Types.Gpu.GpuDriverCurrentnessOneofCase.PrimaryDriverCurrentness,
            gpus[1].GpuDriverCurrentnessCase);
        Assert.Equal(GraphicsDriverCurrentness.BelowMinimum, gpus[1].PrimaryDriverCurrentness);
        Assert.Equal(("dGPU", "31.0", "NVIDIA", 8L),
            (gpus[1].GpuName, gpus[1].GpuDriverVersion, gpus[1].GpuManufacturer, gpus[1].GpuAdapterVramBytes));
    }
}

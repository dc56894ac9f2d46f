using Google.Play.Games.Metrics;
using Xunit;

namespace Google.Hpe.Service.Tests.Metrics;

public class RecorderStateTests
{
    [Fact]
    public void InvariantsMergePartByPartAndTestCodesAreKeptOnceInOrder()
    {
        var state = new RecorderState();

        state.MergeSessionInvariants(new SessionInvariants { Gpu = new GPUInvariants { GpuName = "A", GpuAdapterVramBytes = 8 } });
        state.MergeSessionInvariants(new SessionInvariants
        {
            Gpu = new GPUInvariants { GpuName = "B" },
            Graphics = new GraphicsInvariants { HwGpuScheduler = true },
        });
        var copy = state.GetSessionInvariants();
        copy.Gpu.GpuName = "changed";

        var invariants = state.GetSessionInvariants();
        Assert.Equal("B", invariants.Gpu.GpuName);
        Assert.Equal(8, invariants.Gpu.GpuAdapterVramBytes);
        Assert.True(invariants.Graphics.HwGpuScheduler);

        state.AddTestCode(21949);
        state.AddTestCode(7);
        state.AddTestCode(21949);
        Assert.Equal(new[] { 21949, 7 }, state.GetTestCodes());
    }
}

using System.Linq;
using Google.Hpe.HardwareInfo;
using Google.Play.Games.Service.HardwareInfo;
using Xunit;

namespace Google.Hpe.Service.Tests.HardwareInfo;

public class DualGraphicsCapabilityTests
{
    [Fact]
    public void OnlyADiscreteGpuBesideAnIntegratedOneGetsTheWindowedGamesOptimization()
    {
        var discrete = new GpuAdapter { Luid = 1, Discrete = TriState.On };
        var integrated = new GpuAdapter { Luid = 2, Discrete = TriState.Off };
        var unknown = new GpuAdapter { Luid = 3, Discrete = TriState.Unknown };

        var hybrid = HardwareInfoModule.WithDualGraphicsCapability(new[] { integrated, discrete });
        var single = HardwareInfoModule.WithDualGraphicsCapability(new[] { discrete, unknown });

        Assert.Equal(new[] { DualGraphicsCapability.None, DualGraphicsCapability.DualGraphicsOptimizationForWindowedGames },
            hybrid.Select(a => a.DualGraphicsCapability));
        Assert.All(single, a => Assert.Equal(DualGraphicsCapability.None, a.DualGraphicsCapability));
    }
}

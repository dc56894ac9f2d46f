using Google.Hpe.Service.KiwiEmulator;
using Xunit;
using StoppingReason = Google.Hpe.Service.KiwiEmulator.Stopping.Types.StoppingReason;

namespace Google.Hpe.Service.Tests.KiwiEmulator;

public class StoppingReasonTests
{
    [Fact]
    public void OnlyFailuresAreUnhealthyStops()
    {
        // Stops that were asked for, or a normal end, are healthy: the session is not a bad launch.
        Assert.All(
            new[] { StoppingReason.Unspecified, StoppingReason.NormalExit, StoppingReason.DataWipeRequested,
                StoppingReason.PhenotypeRefresh, StoppingReason.ForceUpdateRequested },
            reason => Assert.False(reason.IsUnhealthyStoppingReason()));
        Assert.All(
            new[] { StoppingReason.InitializationException, StoppingReason.PcsCommCreationFailure,
                StoppingReason.Oom, StoppingReason.HostDiskspaceLow, StoppingReason.ProcessExit },
            reason => Assert.True(reason.IsUnhealthyStoppingReason()));
    }
}

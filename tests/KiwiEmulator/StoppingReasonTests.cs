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
        Assert.False(StoppingReason.DataWipeRequested.IsUnhealthyStoppingReason());
        Assert.True(StoppingReason.Oom.IsUnhealthyStoppingReason());
    }
}

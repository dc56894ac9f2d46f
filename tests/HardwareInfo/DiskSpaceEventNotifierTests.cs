using Google.Hpe.HardwareInfo;
using Xunit;

namespace Google.Hpe.Service.Tests.HardwareInfo;

public sealed class DiskSpaceEventNotifierTests
{
    [Theory]
    [InlineData(DiskSpaceEventNotifier.Comparison.DriveFreeSpaceLess, 100UL, 99UL)]
    [InlineData(DiskSpaceEventNotifier.Comparison.DriveFreeSpaceGreaterOrEqual, 99UL, 100UL)]
    public void RaisesOnceWhenTheFreeSpaceCrossesTheThreshold(
        DiskSpaceEventNotifier.Comparison comparison, ulong notMet, ulong met)
    {
        ulong? freeSpace = notMet;
        using var notifier = new DiskSpaceEventNotifier("C:", comparison, threshold: 100,
            _ => freeSpace, Timeout.InfiniteTimeSpan);
        var raised = new List<ulong>();
        notifier.DiskSpaceChangedEvent += (_, e) => raised.Add(e.FreeSpace);

        notifier.Poll();
        Assert.Empty(raised);

        freeSpace = met;
        notifier.Poll();
        notifier.Poll();
        Assert.Equal(new[] { met }, raised);
    }

    [Fact]
    public void UnreadableDriveAndDisposedNotifierRaiseNothing()
    {
        ulong? freeSpace = null;
        var notifier = new DiskSpaceEventNotifier("C:", DiskSpaceEventNotifier.Comparison.DriveFreeSpaceLess, 100,
            _ => freeSpace, Timeout.InfiniteTimeSpan);
        var raised = 0;
        notifier.DiskSpaceChangedEvent += (_, _) => raised++;

        notifier.Poll();
        notifier.Dispose();
        freeSpace = 0;
        notifier.Poll();

        Assert.Equal(0, raised);
    }
}

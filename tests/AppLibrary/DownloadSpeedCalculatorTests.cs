using Google.Hpe.Utils.Timing;
using Google.Play.Games.Service.PcGameLibrary.Impl;
using Xunit;

namespace Google.Hpe.Service.Tests.AppLibrary;

public class DownloadSpeedCalculatorTests
{
    private sealed class ManualClock : IClock
    {
        public DateTimeOffset UtcNow { get; set; } = DateTimeOffset.UnixEpoch;

        public DateTimeOffset Now => UtcNow;
    }

    [Fact]
    public void SpeedIsMeasuredOverTheRecentWindowAndGivesTheTimeLeft()
    {
        var clock = new ManualClock();
        var calculator = new DownloadSpeedCalculator.Factory(clock).Create();

        // A single report gives no speed yet.
        Assert.Equal(new(0, 0), calculator.RecordProgress(0, 10_000));

        clock.UtcNow += TimeSpan.FromSeconds(5);
        var result = calculator.RecordProgress(5_000, 10_000);
        Assert.Equal(1_000, result.SpeedBytesPerSec);
        Assert.Equal(5, result.EtaSeconds);

        // After a window at a slower pace, the early fast part no longer counts.
        clock.UtcNow += TimeSpan.FromSeconds(10);
        calculator.RecordProgress(6_000, 10_000);
        clock.UtcNow += TimeSpan.FromSeconds(10);
        result = calculator.RecordProgress(7_000, 10_000);
        Assert.Equal(100, result.SpeedBytesPerSec);
        Assert.Equal(30, result.EtaSeconds);
    }

    [Fact]
    public void ADownloadThatStartsOverForgetsItsEarlierProgress()
    {
        var clock = new ManualClock();
        var calculator = new DownloadSpeedCalculator(clock);
        calculator.RecordProgress(0, 1_000);
        clock.UtcNow += TimeSpan.FromSeconds(1);
        calculator.RecordProgress(900, 1_000);

        clock.UtcNow += TimeSpan.FromSeconds(1);
        Assert.Equal(new(0, 0), calculator.RecordProgress(100, 1_000));

        clock.UtcNow += TimeSpan.FromSeconds(2);
        var result = calculator.RecordProgress(500, 1_000);
        Assert.Equal(200, result.SpeedBytesPerSec);
        Assert.Equal(3, result.EtaSeconds);
    }
}

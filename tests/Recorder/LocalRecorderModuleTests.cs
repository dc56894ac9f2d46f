using Google.Hpe.Scoping;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.Recorder;
using Xunit;

namespace Google.Hpe.Service.Tests.Recorder;

public sealed class LocalRecorderModuleTests
{
    private sealed class TestReason : IScopeInvalidationReason
    {
    }

    [Fact]
    public void RecordsEventsUntilShutDownAndDropsThemAfter()
    {
        var recorder = new LocalRecorderModule();

        Assert.True(recorder.Record(BattlestarEventCode.Service_FirstLaunch, null, null));
        recorder.ShutDownRecorder(new TestReason());
        recorder.ShutDownRecorder(new TestReason());

        Assert.True(recorder.IsShutDown);
        Assert.False(recorder.Record(BattlestarEventCode.Service_Exit, 0, null));
    }

    [Fact]
    public void CountsHighFrequencyEventsPerCodeAndDescriptor_UntilShutDown()
    {
        var recorder = new LocalRecorderModule();
        var logger = recorder.GlobalRecorderLogger;

        logger.IncrementHighFrequencyEvent(BattlestarEventCode.GeneralHeartbeat);
        logger.IncrementHighFrequencyEvent(BattlestarEventCode.GeneralHeartbeat);
        logger.IncrementHighFrequencyEventWithDescriptor(BattlestarEventCode.GeneralHeartbeat, 4);

        Assert.Equal(3, recorder.Increment(BattlestarEventCode.GeneralHeartbeat, null));
        Assert.Equal(2, recorder.Increment(BattlestarEventCode.GeneralHeartbeat, 4));
        Assert.Equal(1, recorder.Increment(BattlestarEventCode.BstrHostAudioSessionVolumeChanged, null));

        recorder.ShutDownRecorder(new TestReason());
        Assert.Equal(0, recorder.Increment(BattlestarEventCode.GeneralHeartbeat, null));
    }
}

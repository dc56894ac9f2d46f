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
}

using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Launch;
using Google.Hpe.Service.Util;
using Google.Hpe.Service.Tests.BlueScreenMonitoring;
using Google.Hpe.Service.Tests.Service;
using Google.Hpe.Service.Tests.Support;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.Recorder.API;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Google.Hpe.Service.Tests.SystemUtilization;

public sealed class SystemUtilizationTests
{
    [Fact]
    public async Task FromTheStartTheHostsMemoryLoadAndFreeDiskSpaceAreRecorded()
    {
        var recorder = new BlueScreenMonitoringTests.RecordingRecorderModule();
        await using var provider = BssServiceProviderTests.Create(s => s.AddSingleton<IRecorderModule>(recorder));
        var calls = CallRecorder.Of(recorder.GlobalRecorderLogger).Calls;
        bool Recorded(BattlestarEventCode code)
        {
            lock (calls)
            {
                return calls.Any(c => c.Method == "LogInstantEvent" && Equals(c.Args[0], code));
            }
        }

        var monitor = provider.GetService<IEnumerable<IEagerService<Runnable>>>().OfType<ISystemUtilizationMonitor>().Single();
        monitor.Start();
        for (var i = 0; i < 100 && !Recorded(BattlestarEventCode.HostFreeDiskSpace); i++)
        {
            await Task.Delay(50);
        }

        Assert.True(Recorded(BattlestarEventCode.HostMemoryLoad));
        Assert.True(Recorded(BattlestarEventCode.HostFreeDiskSpace));
    }
}

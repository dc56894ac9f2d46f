using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.BlueScreenMonitoring;
using Google.Hpe.Service.Launch;
using Google.Hpe.Service.Tests.Service;
using Google.Hpe.Service.Tests.Support;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.Recorder.API;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Google.Hpe.Service.Tests.BlueScreenMonitoring;

public sealed class BlueScreenMonitoringTests
{
    /// <summary>The recorder, its events kept as calls on the global logger.</summary>
    internal sealed class RecordingRecorderModule : IRecorderModule
    {
        public IRecorderLogger GlobalRecorderLogger { get; } = CallRecorder.Of<IRecorderLogger>();

        public Scoped<IRecorderState> RecorderState => throw new NotSupportedException();

        public IRecorderLogger GetAccountRecorderLogger(IAccountController account) => GlobalRecorderLogger;

        public void SetGlobalRecorderAccountPreference(IAccountController account)
        {
        }

        public void ShutDownRecorder(IScopeInvalidationReason reason)
        {
        }
    }

    [Fact]
    public async Task ALockfileLeftByThePreviousRunIsReportedAtStartAndTheNewRunHoldsItsOwn()
    {
        var recorder = new RecordingRecorderModule();
        await using var provider = BssServiceProviderTests.Create(s => s.AddSingleton<IRecorderModule>(recorder));
        var lockfile = Path.Combine(provider.GetService<IBattlestarEnvironment>().LocalAppDataDir, "gpg_active");
        await File.WriteAllTextAsync(lockfile, "");

        var module = provider.GetService<IEnumerable<IEagerService<Runnable>>>().OfType<BlueScreenMonitoringModule>().Single();
        ((IEagerService<Runnable>)module).Start();
        await module.ReportCrashDumpsTask;

        var calls = CallRecorder.Of(recorder.GlobalRecorderLogger).Calls;
        List<(string Method, object?[] Args)> recorded;
        lock (calls)
        {
            recorded = calls.ToList();
        }
        var reported = Assert.Single(recorded, c => c.Method == nameof(IRecorderLogger.LogInstantEventWithDescriptorAndMetric));
        Assert.Equal(BattlestarEventCode.SystemEncounteredCrashLockfile, reported.Args[0]);
        Assert.Equal((long)CrashLockfileWrapper.Types.CrashLockfile.Service, reported.Args[1]);
        Assert.True(File.Exists(lockfile));
    }
}

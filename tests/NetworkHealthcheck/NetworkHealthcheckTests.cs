using Google.Hpe.Service.Launch;
using Google.Hpe.Service.NetworkHealthcheck;
using Google.Hpe.Service.Tests.Service;
using Google.Hpe.Service.Tests.Support;
using Google.Hpe.Service.V1;
using Xunit;
using LifecycleStage = Google.Hpe.Service.Runtime.RuntimeModuleState.Types.LifecycleStage;

namespace Google.Hpe.Service.Tests.NetworkHealthcheck;

[Collection(ProgramStages.Name)]
public sealed class NetworkHealthcheckTests : IDisposable
{
    private readonly string _overridesPath = Path.GetTempFileName();

    public void Dispose() => File.Delete(_overridesPath);

    /// <summary>
    /// The check probes the Internet itself (DNS and HTTP, no seam to stand in): whatever it finds, a report is
    /// kept after each check, and checks repeat at the interval the flags give for the lifecycle stage.
    /// </summary>
    [Fact]
    public async Task ChecksRepeatAtTheFlagsIntervalOnceALifecycleStageStartsThem()
    {
        File.WriteAllText(_overridesPath, """{"networkFeature": {"serviceInternetHealthcheckDefaultIntervalSec": 1}}""");
        await using var provider = BssServiceProviderTests.Create(
            null, LaunchArgs.FlagsOverridePathFlag + "=" + _overridesPath);
        var module = provider.GetService<INetworkHealthcheckModule>();
        await ProgramStages.ActivateAllAsync();
        await module.Controller.WaitForActivationAsync().WaitAsync(TimeSpan.FromSeconds(30));
        var controller = module.Controller.GetValue();
        Assert.Equal(PcsSystemHealthReport.Types.Connectivity.Unspecified,
            module.GetCachedInternetConnectivityReport().Connectivity);

        controller.HandleLifecycleStage(LifecycleStage.Ga);
        var first = await NextReportAsync(module, null);
        var second = await NextReportAsync(module, first);
        // The next check is scheduled the flags' interval after a report is kept.
        Assert.True(second.Timestamp - first.Timestamp >= TimeSpan.FromSeconds(0.9),
            $"checks {second.Timestamp - first.Timestamp} apart");
    }

    private static async Task<InternetConnectivityReport> NextReportAsync(
        INetworkHealthcheckModule module, InternetConnectivityReport? previous)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        var initial = module.GetCachedInternetConnectivityReport();
        while (ReferenceEquals(module.GetCachedInternetConnectivityReport(), previous ?? initial))
        {
            Assert.True(DateTime.UtcNow < deadline, "no health check ran");
            await Task.Delay(100);
        }
        return module.GetCachedInternetConnectivityReport();
    }
}

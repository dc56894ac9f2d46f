using Google.Hpe.Service.BackgroundTrace;
using Google.Hpe.Service.Runtime;
using Google.Hpe.Service.Tests.Service;
using Google.Hpe.Service.Tests.Support;
using Google.Hpe.Service.UserSettings;
using Google.Hpe.Shared.V1;
using Xunit;

namespace Google.Hpe.Service.Tests.BackgroundTrace;

[Collection(RemoteServersCollection.Name)]
public class TraceUploadTests
{
    private readonly RemoteServersStandIn _servers;

    public TraceUploadTests(RemoteServersStandIn servers) => _servers = servers;

    [Fact]
    public async Task ASavedReportTraceIsUploadedToTheCrashServerWhenTheProgramShutsDown()
    {
        await using var provider = BssServiceProviderTests.Create(null, _servers.FlagsOverrideArg);
        await ProgramStages.ActivateAllAsync();
        var settings = await RunningProgram.ActiveAsync(provider.GetService<IUserSettingsModule>().Controller);
        settings.ProcessChangeUserSettingsRequest(new ChangeUserSettingsRequest
        {
            UserSettings = { new ChangeUserSettingsRequest.Types.UserSetting { UsageDiagnosticsReportingEnabled = true } },
        });
        var uploads = await RunningProgram.ActiveAsync(provider.GetService<IBackgroundTraceUploadModule>().Controller);

        // As the report button's trace does: a cache entry, the tracer's file, then the entry saved.
        var trace = uploads.PrepareTraceFileForCaching(new Dictionary<string, string> { ["host_display_id"] = "7" });
        await File.WriteAllTextAsync(trace, "perfetto trace bytes");
        Assert.True(uploads.SetTraceSaved(trace));
        await uploads.HandleLifecycleStageAsync(RuntimeModuleState.Types.LifecycleStage.ShuttingDown);

        var report = File.ReadAllText(Assert.Single(_servers.Kept("crash-reports"), f => File.ReadAllText(f).Contains("background_trace")));
        Assert.Contains("perfetto trace bytes", report);
        Assert.Contains("background_trace", report);
        Assert.Contains("host_display_id", report);
        Assert.False(File.Exists(trace));
        Assert.Empty(uploads.ObservableBackgroundTraceUploadState.GetCurrentState().CachedTraces);
    }
}

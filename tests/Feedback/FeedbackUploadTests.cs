using System.IO.Compression;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.Feedback;
using Google.Hpe.Service.Feedback.LogFilesCollectors;
using Google.Hpe.Service.MiniBugReport;
using Google.Hpe.Service.Tests.Support;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using Google.Play.Games.Feedback.LogFilesCollectors;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using Google.Protobuf;
using Xunit;

namespace Google.Hpe.Service.Tests.Feedback;

[Collection(RemoteServersCollection.Name)]
public class FeedbackUploadTests
{
    private static readonly TimeSpan Timeout = EmulatorVmStandIn.Timeout;

    private readonly RemoteServersStandIn _servers;

    public FeedbackUploadTests(RemoteServersStandIn servers) => _servers = servers;

    /// <summary>
    /// Feedback sent while a game runs in the emulator (the VM stand-in): the feedback window's mini bug report
    /// collector gets, through the container's mini bug report module, the guest's dump of each source the flags name;
    /// the report with its files zipped goes through the container's uploader under the foreground account to the
    /// gateway (the remote servers' stand-in), which keeps it.
    /// </summary>
    [Fact]
    public async Task FeedbackSentWhileAGameRuns_CarriesTheGuestsMiniBugReport_ToTheGateway()
    {
        await using var provider = EmulatorVmStandIn.Create(servers: _servers);
        await _servers.SignInAsForegroundAsync(provider);
        var emulator = provider.GetService<IEmulatorModule>();
        await emulator.Controller.WaitForActivationAsync().WaitAsync(Timeout);
        Assert.True(await emulator.Controller.GetValue().StartEmulatorAsync(show: false).WaitAsync(Timeout));
        var ready = emulator.Controller.GetValue().GetEmulatorReadyScope();
        await ready.WaitForActivationAsync().WaitAsync(Timeout);
        var requests = (IEmulatorAndroidUserRequestsController)ready.GetValue();
        var user = new AndroidUserId { Id = 0 };
        Assert.True(await requests.InstallAsync(
            new InstallGameRequest { PackageName = "com.example.game", UserId = user }, CancellationToken.None));
        await emulator.ObservableEmulatorState.WaitUntil(s => s.AndroidUserStates.TryGetValue(0, out var u) && u.Apps.InstalledApps
            .Any(a => a.PackageName == "com.example.game"), CancellationToken.None).WaitAsync(Timeout);
        Assert.True(await requests.LaunchAsync(
            new LaunchGamePcsRequest { PackageName = "com.example.game", UserId = user }, CancellationToken.None));
        await emulator.ObservableEmulatorState.WaitUntil(s => s.AndroidUserStates.TryGetValue(0, out var u) &&
            u.Tasks.RunningTasks.Count > 0, CancellationToken.None).WaitAsync(Timeout);

        // The feedback window's collector, as the feedback module makes it; then its report, as the window sends it.
        var logs = Directory.CreateTempSubdirectory();
        await new MiniBugReportCollector(provider.GetService<IMiniBugReportModule>().LaunchCollectionAsync)
            .CollectOutputAsync(new LaunchFeedbackRequestData(), logs, new SessionDependentOutput(), CancellationToken.None)
            .WaitAsync(Timeout);
        var zip = Path.Combine(Directory.CreateTempSubdirectory().FullName, "logs.zip");
        ZipFile.CreateFromDirectory(logs.FullName, zip);
        Assert.True(await provider.GetService<FeedbackUploader>().UploadFeedbackAsync(new UploadFeedbackRequest
        {
            Description = "the game froze", LogsZip = ByteString.CopyFrom(File.ReadAllBytes(zip)),
        }));

        var kept = UploadFeedbackRequest.Parser.ParseFrom(
            File.ReadAllBytes(Assert.Single(_servers.Kept(Path.Combine("feedback", "player@example.com")))));
        Assert.Equal("the game froze", kept.Description);
        using var archive = new ZipArchive(new MemoryStream(kept.LogsZip.ToByteArray()));
        var report = new StreamReader(archive.GetEntry("mini_bug_report.log")!.Open()).ReadToEnd();
        // One dump for each of the flags' sources, in their order, each from what the guest runs.
        Assert.Equal(new[] { "Activity", "Window", "SurfaceFlinger", "MemInfo", "CpuInfo" }, report.Split('\n')
            .Where(line => line.StartsWith("DUMP OF SERVICE")).Select(line => line[("DUMP OF SERVICE DumpService".Length)..^1]));
        Assert.Contains("running [com.example.game (foreground)]", report);
    }
}

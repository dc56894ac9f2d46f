using Google.Hpe.Service.Tests.Service;
using Google.Hpe.Service.Tests.Support;
using Google.Play.Games.Service.CrashUploader.Api;
using Xunit;

namespace Google.Hpe.Service.Tests.CrashUploader;

[Collection(RemoteServersCollection.Name)]
public sealed class CrashUploadTests
{
    private readonly RemoteServersStandIn _servers;

    public CrashUploadTests(RemoteServersStandIn servers) => _servers = servers;

    [Fact]
    public async Task ACrashIsUploadedToTheCrashServer_AndCountedAsUploaded()
    {
        await using var provider = BssServiceProviderTests.Create();
        var reporter = provider.GetService<IBssCrashReporter>();
        // As the start's crash monitor does: the handler is launched, then a crash is recorded.
        reporter.LaunchCrashpadHandler();
        var crash = Guid.NewGuid().ToString();
        reporter.RecordSimulatedCrash("crash test", new InvalidOperationException(crash));

        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(30);
        while (reporter.DumpStatus() is not { NumPending: 0, NumUploaded: 1 })
        {
            Assert.True(DateTime.UtcNow < deadline, $"not uploaded: {reporter.DumpStatus()}");
            await Task.Delay(50);
        }
        var report = File.ReadAllText(Assert.Single(_servers.Kept("crash-reports"), f => File.ReadAllText(f).Contains(crash)));
        Assert.Contains("name=\"upload_file_minidump\"", report);
        Assert.Contains("comments=crash test", report);
    }
}

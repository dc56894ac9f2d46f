using Google.Hpe.Service.SelfAuditing;
using Google.Hpe.Service.Tests.Service;
using Xunit;

namespace Google.Hpe.Service.Tests.SelfAuditing;

public class DeveloperSelfAuditJobTests
{
    [Fact(Skip = BuildTimeConstants.IsDevEmulator ? null
        : "A job of the developer edition: dotnet test tests/Google.Hpe.Service.Tests.csproj -p:DevEmulator=true")]
    public async Task TheSelfAuditRunsTheCertificationTestsOnTheGameThroughAdbAndTiersTheGame()
    {
        await using var provider = BssServiceProviderTests.Create();
        // The dev tray's "self-audit" item opens the module's window, whose view model runs the tests through the
        // module's controller; the module makes its controller in the background when it is created.
        var module = provider.GetService<IDeveloperSelfAuditModule>();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (module.Controller == null)
        {
            await Task.Delay(20, timeout.Token);
        }

        var tests = module.Controller.ListTests().ToList();
        Assert.NotEmpty(tests);
        var outcome = await module.Controller.RunTestsAsync("com.example.game", tests.Select(t => t.Id).ToHashSet());

        // The emulator's adb is not on this machine: every test is run, none can pass, and the game reaches no tier.
        Assert.Equal(tests.Select(t => (t.Id, TestStatus.InternalError)),
            outcome.TestOutcomes.Select(o => (o.Id, o.Status)));
        Assert.Equal(QualityTier.Unqualified, module.Controller.GetGameTier(outcome).QualityTier);
        Assert.Equal(1, module.Controller.UniqueGameCombinationsCount);
    }
}

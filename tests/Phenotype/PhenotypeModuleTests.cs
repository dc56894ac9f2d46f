using Google.Hpe.Service.Launch;
using Google.Hpe.Service.Tests.Service;
using Google.Hpe.Service.Tests.Support;
using Google.Play.Games.Service.Phenotype;
using Xunit;

namespace Google.Hpe.Service.Tests.Phenotype;

[Collection(ProgramStages.Name)]
public sealed class PhenotypeModuleTests : IDisposable
{
    private readonly string _overridesPath = Path.GetTempFileName();

    public void Dispose() => File.Delete(_overridesPath);

    [Fact]
    public async Task TheFlagsControllerIsHandedOutWithTheServedFlagsAndTheOverridesOnTop()
    {
        File.WriteAllText(_overridesPath, """{"networkFeature": {"serviceInternetHealthcheckDefaultIntervalSec": 7}}""");
        await using var provider = BssServiceProviderTests.Create(
            null, LaunchArgs.FlagsOverridePathFlag + "=" + _overridesPath);
        var module = provider.GetService<IPhenotypeModule>();
        await ProgramStages.ActivateAllAsync();

        await module.FlagsController.WaitForActivationAsync().WaitAsync(TimeSpan.FromSeconds(30));
        var flags = module.FlagsController.GetValue().Flags;
        Assert.Equal(7, flags.NetworkFeature.ServiceInternetHealthcheckDefaultIntervalSec);
        Assert.Equal("http://localhost:47101", flags.GatewayFeature.ServerEndpoint);
        Assert.Null(flags.InstallIntentAttributesFeature.GameReferrerTtlSeconds);
    }
}

using Google.Hpe.Service.Launch;
using Google.Hpe.Service.Tests.Service;
using Google.Hpe.Service.Tests.Support;
using Google.Play.Games.Service.GatewayClient.Api;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using Xunit;

namespace Google.Hpe.Service.Tests.Gateway;

[Collection(ProgramStages.Name)]
public sealed class GatewayClientModuleTests : IDisposable
{
    private readonly string _overridesPath = Path.GetTempFileName();

    public void Dispose() => File.Delete(_overridesPath);

    [Fact]
    public async Task ACallWithNoUsableEndpointReturnsTheCallersFailureValueInsteadOfWaitingForAClient()
    {
        File.WriteAllText(_overridesPath, """{"gatewayFeature": {"serverEndpoint": "no endpoint"}}""");
        await using var provider = BssServiceProviderTests.Create(
            null, LaunchArgs.FlagsOverridePathFlag + "=" + _overridesPath);
        var gateway = provider.GetService<IGatewayClientModule>();
        await ProgramStages.ActivateAllAsync();

        Assert.False(await gateway.UploadAnonymousFeedbackAsync(new UploadFeedbackRequest())
            .WaitAsync(TimeSpan.FromSeconds(30)));
    }
}

using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.Feedback;
using Google.Hpe.Service.Tests.Service;
using Google.Hpe.Service.Tests.Support;
using Google.Play.Games.Service.GatewayClient.Api;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using Xunit;

namespace Google.Hpe.Service.Tests.Feedback;

[Collection(RemoteServersCollection.Name)]
public class FeedbackUploadTests
{
    private readonly RemoteServersStandIn _servers;

    public FeedbackUploadTests(RemoteServersStandIn servers) => _servers = servers;

    [Fact]
    public async Task FeedbackIsSentUnderTheForegroundAccountAndTheGatewayKeepsIt()
    {
        await using var provider = BssServiceProviderTests.Create(null, _servers.FlagsOverrideArg);
        await ProgramStages.ActivateAllAsync();
        var accounts = provider.GetService<IAccountsModule>();
        await _servers.SignInAsForegroundAsync(accounts);
        // The feedback module hosts its uploader so.
        var uploader = new FeedbackHost().Host(new FeedbackUploader(provider.GetService<IGatewayClientModule>(), accounts));

        Assert.True(await uploader.UploadFeedbackAsync(new UploadFeedbackRequest { Description = "the game froze" }));

        var kept = UploadFeedbackRequest.Parser.ParseFrom(
            File.ReadAllBytes(Assert.Single(_servers.Kept(Path.Combine("feedback", "player@example.com")))));
        Assert.Equal("the game froze", kept.Description);
    }

    private sealed class FeedbackHost : Module<Runnable>
    {
    }
}

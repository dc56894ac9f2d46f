using Google.Hpe.Service.ContentSyncForPc;
using Google.Hpe.Service.Instances;
using Google.Hpe.Service.Tests.Accounts;
using Google.Hpe.Service.Tests.Client;
using Google.Hpe.Service.Tests.Support;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Games.Service.PcGameLibrary.PcGameLibraryState;
using Xunit;

namespace Google.Hpe.Service.Tests.ContentSyncForPc;

[Collection(ProgramStages.Name)]
public sealed class ContentSyncForPcTests
{
    /// <summary>
    /// Once the signed-in account's instance is in the foreground and its PC game catalog came from the gateway, the
    /// gateway is told, for that account, which PC games are installed (none yet). The module starts once the account
    /// is ready: a foreground change that comes with the catalog in one change is not synced (as the module says).
    /// </summary>
    [Fact(Skip = Edition.ConsumerOnly)]
    public async Task OnceTheAccountsCatalogIsLoaded_TheGatewayIsToldItsInstalledPcGames()
    {
        await using var provider = AccountRequestTests.SignedInProgram();
        await SavedAccounts.SaveAsync(provider, "user@example.com");
        var instances = provider.GetService<IInstancesModule>();
        await ProgramStages.ActivateAllAsync();
        // The account is ready: its instance is in the foreground and its catalog loaded (the legacy library updated).
        Assert.True(await instances.ObservableState.WaitUntil(s => s.ForegroundInstanceId != null, TimeSpan.FromSeconds(30)));
        Assert.True(await (await provider.GetService<IPcGameLibraryStateModule>().GetLegacyPcGameLibraryAsync())
            .WaitUntil(l => l.LibraryStatus == PcGameLibraryState.Types.LibraryStatus.Updated, TimeSpan.FromSeconds(30)));

        provider.GetService<IContentSyncForPcModule>();
        var servers = provider.GetService<RemoteServersStandIn>();
        var kept = Path.Combine("content-syncs", "user@example.com");
        for (var i = 0; i < 300 && servers.Kept(kept).Length == 0; i++)
        {
            await Task.Delay(100);
        }
        Assert.Empty(ContentSyncForPcRequest.Parser.ParseFrom(File.ReadAllBytes(Assert.Single(servers.Kept(kept)))).DeliveryState);
    }
}

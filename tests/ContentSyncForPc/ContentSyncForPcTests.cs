using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.ContentSyncForPc;
using Google.Hpe.Service.Instances;
using Google.Hpe.Service.Tests.Accounts;
using Google.Hpe.Service.Tests.Service;
using Google.Hpe.Service.Tests.Support;
using Google.Hpe.Service.Util;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.GatewayClient.Api;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Games.Service.PcGameLibrary.PcGameLibraryState;
using Microsoft.Extensions.DependencyInjection;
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
        var synced = new TaskCompletionSource<(ContentSyncForPcRequest, IAccountController)>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var gateway = SavedAccounts.Gateway(
            ("PerformContentSyncForPcAsync", args =>
            {
                synced.TrySetResult(((ContentSyncForPcRequest)args[0]!, (IAccountController)args[1]!));
                return Task.FromResult(true);
            }));
        await using var provider = BssServiceProviderTests.Create(services =>
        {
            services.AddSingleton<IHttpRequestManager>(new RecordingHttpRequestManager());
            services.AddSingleton(gateway);
        });
        await SavedAccounts.SaveAsync(provider, "user@example.com");
        var instances = provider.GetService<IInstancesModule>();
        await ProgramStages.ActivateAllAsync();
        // The account is ready: its instance is in the foreground and its catalog loaded (the legacy library updated).
        Assert.True(await instances.ObservableState.WaitUntil(s => s.ForegroundInstanceId != null, TimeSpan.FromSeconds(30)));
        Assert.True(await (await provider.GetService<IPcGameLibraryStateModule>().GetLegacyPcGameLibraryAsync())
            .WaitUntil(l => l.LibraryStatus == PcGameLibraryState.Types.LibraryStatus.Updated, TimeSpan.FromSeconds(30)));

        provider.GetService<IContentSyncForPcModule>();
        var (request, account) = await synced.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal("user@example.com", account.Email);
        Assert.Empty(request.DeliveryState);
    }
}

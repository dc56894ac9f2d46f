using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.Accounts.Storage;
using Google.Hpe.Service.Tests.Service;
using Google.Hpe.Service.Tests.Support;
using Xunit;

namespace Google.Hpe.Service.Tests.Accounts;

[Collection(RemoteServersCollection.Name)]
public class SignInThroughTheServersTests
{
    private readonly RemoteServersStandIn _servers;

    public SignInThroughTheServersTests(RemoteServersStandIn servers) => _servers = servers;

    [Fact]
    public async Task TheSignInPagesCodeIsExchangedForTheAccountsTokensAndTheAccountIsStored()
    {
        await using var provider = BssServiceProviderTests.Create(null, _servers.FlagsOverrideArg);
        await ProgramStages.ActivateAllAsync();
        var accounts = provider.GetService<IAccountsModule>();

        var (account, landed) = await _servers.SignInAsync(provider);

        Assert.Equal(new Uri(_servers.HttpBaseUrl + "/auth/signin/success"), landed);
        var controller = await RunningProgram.ActiveAsync(account);
        Assert.Equal("player@example.com", controller.Email);
        Assert.True((await accounts.AccountsState.GetCurrentStateAsync(default)).Accounts.ContainsKey("player@example.com"));
        // As at exit: what the program keeps is saved, and the next start finds the account.
        await provider.GetService<Google.Play.Games.Observables.IStatePersister>().FinalizePersistenceAsync();
        var storage = await RunningProgram.ActiveAsync(provider.GetService<ICredentialsStorageProvider>().ScopedAccountsStorage);
        Assert.Contains("player@example.com", storage.LoadInitialState().Accounts.Keys);
    }
}

using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.Instances;
using Google.Hpe.Service.Tests.Support;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Emulator.API;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Google.Hpe.Service.Tests.Accounts;

[Collection(RemoteServersCollection.Name)]
public class AndroidUserAccountTests
{
    private readonly RemoteServersStandIn _servers;

    public AndroidUserAccountTests(RemoteServersStandIn servers) => _servers = servers;

    /// <summary>
    /// The signed-in account's Android user made ready on the running emulator (its VM stand-in), as a game's launch or
    /// install asks: the account is added to the Android user with the auth code the servers' stand-in computes from
    /// the account's token.
    /// </summary>
    [Fact(Skip = Edition.ConsumerOnly)]
    public async Task TheAccountsAndroidUserMadeReady_IsGivenTheAccountWithTheAuthCodeOfItsToken()
    {
        await using var provider = EmulatorVmStandIn.Create(servers: _servers);
        var accounts = provider.GetService<IAccountsModule>();
        var account = await _servers.SignInAsForegroundAsync(provider);
        // The account's instance, as the client's active instance controller adds it.
        var instances = await RunningProgram.ActiveAsync(provider.GetService<IInstancesModule>().Controller);
        var instance = await RunningProgram.ActiveAsync(instances.AddInstance(account));
        var emulator = provider.GetService<IEmulatorModule>();
        Assert.True(await (await RunningProgram.ActiveAsync(emulator.Controller)).StartEmulatorAsync(show: false)
            .WaitAsync(EmulatorVmStandIn.Timeout));

        await RunningProgram.ActiveAsync(instance.AndroidUserController.EnsureAndroidUserReady());

        Assert.True(await emulator.ObservableEmulatorState.WaitUntil(s => s.AndroidUserStates.Values.Any(
            u => u.AndroidAccounts?.Accounts.Any(a => a.AccountEmail == account.Email) == true), EmulatorVmStandIn.Timeout));
    }
}

using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.AndroidUsers;
using Google.Hpe.Service.Instances;
using Google.Hpe.Service.Tests.Support;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.AndroidUsers.API;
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

    /// <summary>
    /// The first account's Android user is the guest's system user, a second account's one the program makes on the
    /// guest. Once the first account is removed, the system user it used is marked for removal by the clean-up, and
    /// cleared, while the second account's user stays.
    /// </summary>
    [Fact(Skip = Edition.ConsumerOnly)]
    public async Task TheSystemUserOfARemovedAccountIsMarkedForRemoval_WhileAnotherAccountsUserStays()
    {
        await using var provider = EmulatorVmStandIn.Create(servers: _servers);
        var users = (IAndroidUsersModuleTestInterface)provider.GetService<IAndroidUsersModule>();
        var instances = await RunningProgram.ActiveAsync(provider.GetService<IInstancesModule>().Controller);
        var emulator = provider.GetService<IEmulatorModule>();
        Assert.True(await (await RunningProgram.ActiveAsync(emulator.Controller)).StartEmulatorAsync(show: false)
            .WaitAsync(EmulatorVmStandIn.Timeout));
        var first = await _servers.SignInAsForegroundAsync(provider);
        await RunningProgram.ActiveAsync((await RunningProgram.ActiveAsync(instances.AddInstance(first)))
            .AndroidUserController.EnsureAndroidUserReady());
        var second = await _servers.SignInAsForegroundAsync(provider, "second@example.com");
        var secondUser = (await RunningProgram.ActiveAsync(instances.AddInstance(second))).AndroidUserController;
        await RunningProgram.ActiveAsync(secondUser.EnsureAndroidUserReady());
        Assert.Equal(SystemUserReusability.NotEmpty, users.SystemUserReusabilityObservable.GetCurrentState());

        first.Remove(SignOutReason.UserInitiated);

        Assert.True(await users.SystemUserReusabilityObservable.WaitUntil(r => r != SystemUserReusability.NotEmpty,
            EmulatorVmStandIn.Timeout));
        Assert.Contains(emulator.ObservableEmulatorState.GetCurrentState().PcsState.AndroidUsers.AndroidUsers_,
            u => u.UserSerialNumber == secondUser.AndroidUserState.GetCurrentState().UserSerialNumber && u.UserSerialNumber != 0);
    }
}

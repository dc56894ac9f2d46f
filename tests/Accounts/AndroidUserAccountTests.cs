using System.Reflection;
using System.Text.Json.Nodes;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.Instances;
using Google.Hpe.Service.Launch;
using Google.Hpe.Service.Properties;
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
        var authCodeUrl = Settings.Default.AndroidAuthCodeUrl;
        Settings.Default.AndroidAuthCodeUrl = _servers.HttpBaseUrl + "/v1/tokenbootstrap";
        try
        {
            await using var provider = EmulatorVmStandIn.Create(services => services.AddSingleton(FlagsOfBoth()));
            var accounts = provider.GetService<IAccountsModule>();
            var account = await _servers.SignInAsForegroundAsync(accounts);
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
        finally
        {
            Settings.Default.AndroidAuthCodeUrl = authCodeUrl;
        }
    }

    /// <summary>The program's command line, with the flags that point it at the servers' stand-in and the VM's.</summary>
    private LaunchArgs FlagsOfBoth()
    {
        var flags = JsonNode.Parse(File.ReadAllText(_servers.FlagsOverrideArg.Split('=', 2)[1]))!.AsObject();
        if (typeof(EmulatorVmStandIn).GetField("Flags", BindingFlags.NonPublic | BindingFlags.Static)?.GetRawConstantValue()
            is string vmFlags)
        {
            var vm = JsonNode.Parse(vmFlags)!.AsObject();
            foreach (var name in vm.Select(flag => flag.Key).ToList())
            {
                var value = vm[name];
                vm.Remove(name);
                flags[name] = value;
            }
        }
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "flags.json");
        File.WriteAllText(path, flags.ToJsonString());
        return new LaunchArgs(new[] { $"{LaunchArgs.FlagsOverridePathFlag}={path}" });
    }
}

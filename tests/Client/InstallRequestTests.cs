using Google.Hpe.Service.AppShortcuts;
using Google.Play.Games.Service.Emulator.API;
using Google.Hpe.Service.Instances;
using Google.Hpe.Service.Properties;
using Google.Hpe.Service.Tests.Accounts;
using Google.Hpe.Service.Tests.Support;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Ipc;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using Stand = Google.Hpe.Service.Tests.AppSession.AppSessionTests.Stand;

namespace Google.Hpe.Service.Tests.Client;

[Collection(ProgramStages.Name)]
public sealed class InstallRequestTests
{
    private static readonly TimeSpan Timeout = EmulatorVmStandIn.Timeout;

    /// <summary>
    /// The client's request to install an Android game, taken by the IPC handler of the container's active instance
    /// client controller for the signed-in account (saved on an earlier run), goes through the app library to the
    /// account's Android user, which starts the VM (the emulator VM stand-in) and signs the account in there: the game
    /// is installed in that user.
    /// </summary>
    [Fact(Skip = Edition.ConsumerOnly)]
    public async Task TheClientsInstallRequest_InstallsTheGameInTheAccountsAndroidUserInTheVm()
    {
        var clientExecutable = Settings.Default.ClientExecutable;
        using var servers = new RemoteServersStandIn();
        try
        {
            await using var provider = EmulatorVmStandIn.Create(services =>
            {
                services.AddSingleton(servers);
                // The Windows theme the client starts with; the shortcuts' state, kept in the Windows registry, kept nowhere.
                services.AddSingleton(Stand.Of<Google.Hpe.Service.Theme.API.IThemeModule>(
                    ("get_ThemeState", _ => new MutableObservable<SystemTheme>(SystemTheme.Dark))));
                services.AddSingleton<IAppShortcutsStateStore>(new NoOpAppShortcutsStateStore());
            }, servers, beforeTheStages: provider => SavedAccounts.SaveAsync(provider, "user@example.com").Wait());
            var state = await provider.GetService<IInstancesModule>().ObservableState
                .WaitUntil(s => s.ForegroundInstanceId != null, CancellationToken.None).WaitAsync(Timeout);

            var clientProcess = await AccountRequestTests.ActiveInstanceClientAsync(provider, "user@example.com", state);
            await AccountRequestTests.RequestUntilAnsweredAsync(clientProcess, IpcMethods.InstallGame,
                new InstallGameRequest { PackageName = "com.example.game" });

            var installed = await provider.GetService<IEmulatorModule>().ObservableEmulatorState.WaitUntil(s =>
                    s.AndroidUserStates.Values.Any(u => u.Apps.InstalledApps.Any(a => a.PackageName == "com.example.game")),
                CancellationToken.None).WaitAsync(Timeout);
            var user = installed.AndroidUserStates.Values.Single(u => u.Apps.InstalledApps.Any(a => a.PackageName == "com.example.game"));
            Assert.Equal(AndroidInstallSession.Types.Finished.Types.Result.Success,
                user.AndroidInstallSessions.InstallSessions.Single().Finished.Result);
        }
        finally
        {
            Settings.Default.ClientExecutable = clientExecutable;
        }
    }
}

using Google.Hpe.Service.AppSession;
using Google.Hpe.Service.AppShortcuts;
using Google.Hpe.Service.Instances;
using Google.Hpe.Service.KiwiEmulator.FileTransfer;
using Google.Hpe.Service.Properties;
using Google.Hpe.Service.Tests.Accounts;
using Google.Hpe.Service.Tests.Client;
using Google.Hpe.Service.Tests.Support;
using Google.Hpe.Service.Util;
using Google.Hpe.Service.V1;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.AndroidUsers.API;
using Google.Play.Games.Service.Emulator.API;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Xunit;
using static Google.Hpe.Service.Tests.AppSession.AppSessionTests;

namespace Google.Hpe.Service.Tests.KiwiEmulator;

[Collection(EmulatorVmStandIn.Name)]
public class FilePickerProcessorTests
{
    private static readonly TimeSpan Timeout = EmulatorVmStandIn.Timeout;

    /// <summary>
    /// A game running in the signed-in account's Android user (made by the program, in the emulator VM stand-in) asks
    /// for a png: the program shows Windows' file dialog titled with the game's session and filtered to png files, and
    /// the guest gets the picked file's uri. A type the program can't check is refused with no dialog.
    /// </summary>
    [Fact(Skip = Edition.ConsumerOnly)]
    public async Task AGamesFileRequest_ShowsTheDialogForItsSession_AndTheGuestGetsThePickedFile()
    {
        var picked = Path.Combine(Path.GetTempPath(), "pick.png");
        var dialogs = new List<(string, string)>();
        using var servers = new RemoteServersStandIn();
        await using var provider = EmulatorVmStandIn.Create(services =>
        {
            services.AddSingleton(servers);
            services.AddSingleton<IAppShortcutsStateStore>(new NoOpAppShortcutsStateStore());
            services.RemoveAll<IAppSessionManagerManager>();
            services.AddSingleton<IAppSessionManagerManager>(provider =>
                new SessionWindows(provider.GetRequiredService<IAppSessionScope.IFactory>()));
            // Windows' file dialog, where the player picks the file, and its checks of the file, which pass.
            services.AddSingleton(Stand.Of<IFilePickerOperations>(("ShowFileDialogAsync", a =>
            {
                dialogs.Add(((string)a[0]!, (string)a[1]!));
                return Task.FromResult<string?>(picked);
            })));
        }, servers, beforeTheStages: provider => SavedAccounts.SaveAsync(provider, "user@example.com").Wait());
        var instances = await provider.GetService<IInstancesModule>().ObservableState
            .WaitUntil(s => s.ForegroundInstanceId != null, CancellationToken.None).WaitAsync(Timeout);
        var token = instances.Instances[instances.ForegroundInstanceId].Associations.AndroidUserToken;
        var user = await RunningProgram.ActiveAsync(provider.GetService<IAndroidUsersModule>().GetAndroidUserController(token));

        // The user's readiness starts the VM, with the test at its console.
        var guest = new ChildConsole(provider.GetService<ILogDirectory>().GetLogFilePath(EmulatorSettings.Default.EmulatorSerialLogFileName));
        IAndroidUserReadyController ready = null!;
        await guest.StartAsync(async () => ready = await RunningProgram.ActiveAsync(user.EnsureAndroidUserReady()),
            "sys.boot_completed");
        var emulator = provider.GetService<IEmulatorModule>().ObservableEmulatorState;
        Assert.True(await ready.InstallAsync(new InstallGameRequest { PackageName = "com.example.game" }, CancellationToken.None));
        await emulator.WaitUntil(s => s.AndroidUserStates.Values.Any(u => u.Apps.InstalledApps.Any(a => a.PackageName == "com.example.game")),
            CancellationToken.None).WaitAsync(Timeout);
        Assert.True(await provider.GetService<IAppSessionModule>().Controller
            .LaunchAsync(new LaunchGameRequest { PackageName = "com.example.game", Title = "Example Game" }, user).WaitAsync(Timeout));
        await emulator.WaitUntil(s => s.AndroidUserStates.Values.Any(u => u.Tasks.RunningTasks.Any(t => t.IsForeground)),
            CancellationToken.None).WaitAsync(Timeout);

        Assert.True(guest.TryType("pick-file image/png"));
        Assert.True(guest.TryType("pick-file text/plain"));

        // The two are answered in whichever order they finish.
        await guest.LogOnceAsync("FilePicker: file-request-1 ");
        var console = await guest.LogOnceAsync("FilePicker: file-request-2 ");
        Assert.Contains($"FilePicker: file-request-1 {new Uri(picked).AbsoluteUri}\n", console);
        Assert.Contains("FilePicker: file-request-2 failed InvalidRequest\n", console);
        Assert.Equal(("image/png (*.png)|*.png", "Example Game"), dialogs.Single());
    }
}

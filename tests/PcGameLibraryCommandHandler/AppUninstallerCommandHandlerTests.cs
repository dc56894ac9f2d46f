using Google.Hpe.Scoping;
using Google.Hpe.Scoping.Tests;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Service.Client;
using Google.Hpe.Service.Launch;
using Google.Hpe.Service.PcGameLibraryCommandHandler;
using Google.Hpe.Service.RuntimeSettings;
using Google.Hpe.Service.Tests.Accounts;
using Google.Hpe.Service.Tests.Service;
using Google.Hpe.Service.Tests.Support;
using Google.Hpe.Service.Util;
using Google.Hpe.Shared.V1;
using Google.Play.Games.DIUtils;
using Google.Play.Games.DataStore;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Games.Service.PcGameLibrary.PcGameLibraryState;
using Google.Play.Games.Service.Util.Processes;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using Stand = Google.Hpe.Service.Tests.AppSession.AppSessionTests.Stand;

namespace Google.Hpe.Service.Tests.PcGameLibraryCommandHandler;

[Collection(ProgramStages.Name)]
public class AppUninstallerCommandHandlerTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    private sealed class PcGameLibraryModule : IPcGameLibraryModule
    {
        public List<string> Uninstalled { get; } = new();

        public Scoped<IPcGameLibraryModuleController> Controller =>
            Scoped<IPcGameLibraryModuleController>.Invalidated;

        public Task<bool> UninstallGameAsync(string packageName)
        {
            Uninstalled.Add(packageName);
            return Task.FromResult(true);
        }
    }

    private sealed class Given<T> : IResolvable<T>
    {
        private readonly T _value;
        public Given(T value) => _value = value;
        public T Resolve() => _value;
    }

    /// <summary>
    /// The uninstall link, dispatched by the container's command dispatcher, uninstalls the PC (PMI) game its PC game
    /// library holds (running the uninstaller the registry names) and opens the game's details page: with no client
    /// running, the page is kept for the client to open when it starts.
    /// </summary>
    [Fact]
    public async Task TheUninstallLinkUninstallsAnInstalledPmiGame_AndOpensItsDetailsPage()
    {
        var registry = new Dictionary<string, string> { ["Game\\Uninstall"] = "\"C:\\Game\\uninstall.exe\" /S" };
        var uninstallersRun = 0;
        await using var provider = Google.Hpe.Service.Tests.Client.AccountRequestTests.SignedInProgram(services =>
        {
            services.AddSingleton(Stand.Of<IPcGameLibraryUtil>(("FindRegValue", args =>
                (object?)registry.GetValueOrDefault(((RegistryLocation)args[0]!).Path + "\\" + ((RegistryLocation)args[0]!).ValueName,
                    (string?)args[1]))));
            services.AddSingleton(Stand.Of<IWindowedProcessWrapperUtil>(("StartOrResume", _ =>
            {
                uninstallersRun++;
                registry.Clear();
                return null;
            })));
        });
        await SavedAccounts.SaveAsync(provider, "user@example.com");
        // A PC game library kept from an earlier run, holding an installed game.
        var libraryId = new PcGameLibraryId("library");
        var library = new PcGameLibraryState { LibraryId = libraryId };
        library.PcGames.Add("com.game", new PcGameState
        {
            PackageName = "com.game", IsInstallComplete = true, Installed = new() { LauncherPath = "C:\\Game\\game.exe" },
            DynastyMetadata = new DynastyMetadata { UninstallationDetails = new()
                { UninstallRegistryLocation = new RegistryLocation { Path = "Game", ValueName = "Uninstall" } } },
        });
        await provider.GetService<IDataStore>().SaveAsync(new PcGameLibraryModuleState { PcGameLibraries = { { libraryId, library } } });
        var accounts = provider.GetService<IAccountsModule>();
        var pcGames = provider.GetService<IPcGameLibraryModule>();
        var dispatcher = provider.GetService<ICommandDispatcher>();
        await ProgramStages.ActivateAllAsync();
        // The instance that holds the library takes it back with its account, as the instances module does at start.
        var root = TestScope.CreateActive();
        Assert.True(await accounts.AccountsState.WaitUntil(s => s.Accounts.Count == 1, Timeout));
        var pcGameLibrary = await root.WhenActive(pcGames.Controller).BlockingReturn(c =>
        {
            c.RecreatePcGameLibraryScope(libraryId, accounts.GetAccountScope("user@example.com"));
            return c.GetPcGameLibrary(libraryId);
        });
        var game = await root.WhenActive(pcGameLibrary)
            .BlockingReturn(l => l.GetPcGameControllerScope("com.game")).WaitAsync(Timeout);

        dispatcher.DispatchCommand(new LaunchArgs(new[] { "googleplaygames://uninstall/?id=com.game" }),
            CallRecorder.Of<IStageManager>());

        await game.WaitForInvalidationAsync().WaitAsync(Timeout);
        Assert.IsType<PcGameUninstalledReason>(game.FindInvalidationReason());
        Assert.Equal(1, uninstallersRun);
        Assert.Empty(provider.GetService<PcGameLibraryModuleStateHolder>().State.GetCurrentState()
            .PcGameLibraries[libraryId].PcGames);
        var runtimeSettings = provider.GetService<IRuntimeSettingsModule>();
        for (var i = 0; i < 100 && runtimeSettings.ContinuationDeepLink != "googleplaygames://deeplink/details?id=com.game"; i++)
        {
            await Task.Delay(100);
        }
        Assert.Equal("googleplaygames://deeplink/details?id=com.game", runtimeSettings.ContinuationDeepLink);
    }

    [Theory]
    [InlineData("googleplaygames://deeplink/details?id=com.game")]
    [InlineData("googleplaygames://uninstall/?id=%20")]
    [InlineData("googleplaygames://uninstall/")]
    [InlineData("/bg")]
    public void OtherOrMalformedArgumentsAreLeftToOtherHandlers(string arg)
    {
        var module = new PcGameLibraryModule();
        var client = CallRecorder.Of<IClientModule>();
        var stageManager = CallRecorder.Of<IStageManager>();
        var handler = new AppUninstallerCommandHandler(
            new Given<IPcGameLibraryModule>(module), new Given<IClientModule>(client));

        Assert.Equal(HandledLaunchArgsParts.None,
            handler.HandleCommand(new LaunchArgs(new[] { arg }), HandledLaunchArgsParts.None, stageManager));
        Assert.Empty(module.Uninstalled);
        Assert.Empty(CallRecorder.Of(client).Calls);
        Assert.Empty(CallRecorder.Of(stageManager).Calls);
    }
}

using Google.Hpe.Scoping;
using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Service.Client;
using Google.Hpe.Service.Instances;
using Google.Hpe.Service.Launch;
using Google.Hpe.Service.PcGameLibraryCommandHandler;
using Google.Hpe.Service.RuntimeSettings;
using Google.Hpe.Service.Tests.Accounts;
using Google.Hpe.Service.Tests.Support;
using Google.Hpe.Shared.V1;
using Google.Play.Games.DIUtils;
using Google.Play.Games.Encryption;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.BattlestarEnvironment.API;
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
    /// The uninstall link that starts the program, dispatched by the container's command dispatcher at once, uninstalls
    /// the PC (PMI) game that the PC game library of an earlier run holds (running the uninstaller the registry names),
    /// once that library is loaded and recreated by its instance, and opens the game's details page: with no client
    /// running, the page is kept for the client to open when it starts.
    /// </summary>
    [Fact(Skip = Edition.ConsumerOnly)]
    public async Task TheUninstallLinkThatStartsTheProgramUninstallsAnInstalledPmiGame_AndOpensItsDetailsPage()
    {
        var registry = new Dictionary<string, string> { ["Game\\Uninstall"] = "\"C:\\Game\\uninstall.exe\" /S" };
        var uninstallersRun = 0;
        void Hosts(IServiceCollection services)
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
        }
        IBattlestarEnvironment machine;
        IByteEncryptionManager windowsProtection;
        PcGameLibraryId libraryId;
        // An earlier run: the signed-in account's instance made its PC game library, where a game was installed.
        await using (var provider = Google.Hpe.Service.Tests.Client.AccountRequestTests.SignedInProgram(Hosts))
        {
            machine = provider.GetService<IBattlestarEnvironment>();
            windowsProtection = provider.GetService<IByteEncryptionManager>();
            await SavedAccounts.SaveAsync(provider, "user@example.com");
            var instances = provider.GetService<IInstancesModule>();
            await ProgramStages.ActivateAllAsync();
            libraryId = (await instances.ObservableState.WaitUntil(s => s.Instances.Values.Any(
                i => i.Associations.PcGameLibraryId != null)).WaitAsync(Timeout)).Instances.Values.Single().Associations.PcGameLibraryId;
            provider.GetService<PcGameLibraryModuleStateHolder>().State.Mutate(state =>
            {
                state.PcGameLibraries[libraryId].PcGames.Add("com.game", new PcGameState
                {
                    PackageName = "com.game", IsInstallComplete = true, Installed = new() { LauncherPath = "C:\\Game\\game.exe" },
                    DynastyMetadata = new DynastyMetadata { UninstallationDetails = new()
                        { UninstallRegistryLocation = new RegistryLocation { Path = "Game", ValueName = "Uninstall" } } },
                });
                return true;
            });
            await provider.GetService<IStatePersister>().FinalizePersistenceAsync();
        }

        // The link starts the program on the same machine.
        await using (var provider = Google.Hpe.Service.Tests.Client.AccountRequestTests.SignedInProgram(services =>
                     {
                         Hosts(services);
                         services.AddSingleton(machine);
                         services.AddSingleton(windowsProtection);
                     }))
        {
            provider.GetService<ICommandDispatcher>().DispatchCommand(
                new LaunchArgs(new[] { "googleplaygames://uninstall/?id=com.game" }), CallRecorder.Of<IStageManager>());

            var libraries = provider.GetService<PcGameLibraryModuleStateHolder>().State;
            Assert.True(await libraries.WaitUntil(s => s.PcGameLibraries.TryGetValue(libraryId, out var library)
                && !library.PcGames.ContainsKey("com.game"), Timeout));
            Assert.Equal(1, uninstallersRun);
            var runtimeSettings = provider.GetService<IRuntimeSettingsModule>();
            for (var i = 0; i < 100 && runtimeSettings.ContinuationDeepLink != "googleplaygames://deeplink/details?id=com.game"; i++)
            {
                await Task.Delay(100);
            }
            Assert.Equal("googleplaygames://deeplink/details?id=com.game", runtimeSettings.ContinuationDeepLink);
        }
    }

    [Theory]
    [InlineData("googleplaygames://deeplink/details?id=com.game")]
    [InlineData("googleplaygames://uninstall/?id=%20")]
    public void OtherOrMalformedArgumentsAreLeftToOtherHandlers(string arg)
    {
        var module = new PcGameLibraryModule();
        var client = CallRecorder.Of<IClientModule>();
        var stageManager = CallRecorder.Of<IStageManager>();
        var handler = new AppUninstallerCommandHandler(
            new Given<IPcGameLibraryModule>(module), new Given<IClientModule>(client), new Given<IInstancesModule>(null!));

        Assert.Equal(HandledLaunchArgsParts.None,
            handler.HandleCommand(new LaunchArgs(new[] { arg }), HandledLaunchArgsParts.None, stageManager));
        Assert.Empty(module.Uninstalled);
        Assert.Empty(CallRecorder.Of(client).Calls);
        Assert.Empty(CallRecorder.Of(stageManager).Calls);
    }
}

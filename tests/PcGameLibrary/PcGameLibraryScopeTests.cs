using System.IO.Compression;
using System.Net.Http;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.Tests;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Service.Tests.AppSession;
using Google.Hpe.Service.Tests.Service;
using Google.Hpe.Service.Tests.Support;
using Google.Hpe.Service.Util;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.GatewayClient.Api;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Games.Service.PcGameLibrary.Impl;
using Google.Play.Games.Service.PcGameLibrary.Impl.Pmi;
using Google.Play.Games.Service.Util.Processes;
using Google.Play.Pcnative.Packaging.Format.Protos;
using Google.Protobuf;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using Stand = Google.Hpe.Service.Tests.AppSession.AppSessionTests.Stand;

namespace Google.Hpe.Service.Tests.PcGameLibrary;

/// <summary>
/// A PC (PMI) game library with the container's installer: the gateway, the download server, the registry and the
/// running of installers stand in at their seams; the WPK is a real one, extracted by the legacy library's reader.
/// </summary>
[Collection(ProgramStages.Name)]
public class PcGameLibraryScopeTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
    private static readonly PcGameLibraryId LibraryId = new("library");

    private static readonly DynastyMetadata Metadata = new()
    {
        InstallationDetails = new() { InstallRegistryLocation = new RegistryLocation { Path = "Game", ValueName = "Install" } },
        UninstallationDetails = new()
            { UninstallRegistryLocation = new RegistryLocation { Path = "Game", ValueName = "Uninstall" } },
        LaunchingDetails = new()
            { LaunchRegistryLocation = new RegistryLocation { Path = "Game", ValueName = "Dir" }, ExecutableFilename = "game.exe" },
    };

    [Fact]
    public async Task AnInstallRunsTheDeliveredWpksInstaller_AndTheLibraryHoldsTheInstalledGame()
    {
        var host = new Host();
        await using var provider = host.CreateProvider();
        // The installer reads the program's flags, as the legacy library does.
        await ProgramStages.ActivateAllAsync();
        var state = NewState();
        var library = host.CreateLibrary(provider, state);
        host.RunProgram = () =>
        {
            host.Registry["Game\\Install"] = "1.0";
            host.Registry["Game\\Dir"] = "C:\\Game";
        };

        var game = library.InstallGame(new InstallGameRequest
            { PackageName = "com.game", PackageType = InstallGameRequest.Types.PackageType.Pmi, DynastyMetadata = Metadata });
        await game.WaitForActivationAsync().WaitAsync(Timeout);
        Assert.True(state.GetCurrentState().PcGameLibraries[LibraryId].PcGames.ContainsKey("com.game"));

        var installed = await InstalledGameAsync(state, "com.game");
        Assert.Equal("C:\\Game\\game.exe", installed.Installed.LauncherPath);
        Assert.Equal(Metadata, installed.DynastyMetadata);
        Assert.Equal(new[] { "https://wpk.test/com.game" }, host.Downloads);
        Assert.Equal(1, host.ProgramsRun);
        Assert.True(library.GetPcGameControllerScope("com.game").IsValid);
    }

    [Fact]
    public async Task AnInstallWhoseInstallerLeavesNoRegistryEntry_OrThatIsCancelled_LeavesTheLibrary()
    {
        var host = new Host();
        await using var provider = host.CreateProvider();
        // The installer reads the program's flags, as the legacy library does.
        await ProgramStages.ActivateAllAsync();
        var state = NewState();
        var library = host.CreateLibrary(provider, state);

        var game = library.InstallGame(new InstallGameRequest { PackageName = "com.game", DynastyMetadata = Metadata });
        await game.WaitForInvalidationAsync().WaitAsync(Timeout);

        Assert.Equal(1, host.ProgramsRun);
        Assert.Empty(state.GetCurrentState().PcGameLibraries[LibraryId].PcGames);
        Assert.False(library.GetPcGameControllerScope("com.game").IsValid);

        host.DownloadStalls = true;
        game = library.InstallGame(new InstallGameRequest { PackageName = "com.game", DynastyMetadata = Metadata });
        Assert.True(state.GetCurrentState().PcGameLibraries[LibraryId].PcGames.ContainsKey("com.game"));
        await library.CancelInstallAsync(new CancelInstallRequest { PackageName = "com.game" });
        await game.WaitForInvalidationAsync().WaitAsync(Timeout);

        Assert.Equal(1, host.ProgramsRun);
        Assert.Empty(state.GetCurrentState().PcGameLibraries[LibraryId].PcGames);
    }

    /// <summary>
    /// An installed game kept in the library's state gets its controller back when the library starts, and its
    /// uninstall (as the uninstall link asks) runs the registry's uninstaller and ends it with the uninstalled reason.
    /// </summary>
    [Fact]
    public async Task AKeptGameIsHeldAgain_AndUninstallingItRemovesItWithTheUninstalledReason()
    {
        var host = new Host();
        host.Registry["Game\\Install"] = "1.0";
        host.Registry["Game\\Uninstall"] = "\"C:\\Game\\uninstall.exe\" /S";
        await using var provider = host.CreateProvider();
        var state = NewState();
        state.Mutate(s =>
        {
            s.PcGameLibraries[LibraryId].PcGames.Add("com.game", new PcGameState
            {
                PackageName = "com.game", DynastyMetadata = Metadata, IsInstallComplete = true,
                Installed = new() { LauncherPath = "C:\\Game\\game.exe" },
            });
            s.PcGameLibraries[LibraryId].PcGames.Add("com.unfinished", new PcGameState { PackageName = "com.unfinished" });
            return true;
        });
        var library = host.CreateLibrary(provider, state);
        host.RunProgram = host.Registry.Clear;
        await library.WaitForActivationAsync().WaitAsync(Timeout);

        var game = library.GetPcGameControllerScope("com.game");
        Assert.False(library.GetPcGameControllerScope("com.unfinished").IsValid);
        var e = await Assert.ThrowsAsync<ScopeInvalidatedException>(() =>
            host.Root.WhenActive(game).AsyncReturn((c, _) => c.UninstallGameAsync()).WaitAsync(Timeout));

        Assert.IsType<PcGameUninstalledReason>(e.FindInvalidationReason());
        Assert.Equal(1, host.ProgramsRun);
        Assert.Empty(state.GetCurrentState().PcGameLibraries[LibraryId].PcGames);
        Assert.False(library.GetPcGameControllerScope("com.game").IsValid);
    }

    private static MutableProtoObservable<PcGameLibraryModuleState> NewState() =>
        new(new PcGameLibraryModuleState { PcGameLibraries = { { LibraryId, new() { LibraryId = LibraryId } } } });

    private static async Task<PcGameState> InstalledGameAsync(
        MutableProtoObservable<PcGameLibraryModuleState> state, string packageName)
    {
        using var cancellation = new CancellationTokenSource(Timeout);
        await foreach (var (_, current) in state.LatestChangesAsync(cancellation.Token))
        {
            if (current.PcGameLibraries[LibraryId].PcGames.TryGetValue(packageName, out var game) && game.IsInstallComplete)
            {
                return game;
            }
        }

        throw new TimeoutException();
    }

    /// <summary>
    /// The machine and the servers the library talks to: a registry of values by "path\name", a gateway that delivers
    /// every game's WPK from its own address, a download server that serves one developer-installed WPK, and a process
    /// starter that runs <see cref="RunProgram"/> in place of the program it is given.
    /// </summary>
    private sealed class Host : IPcGameLibraryUtil
    {
        public TestScope Root { get; } = TestScope.CreateActive();
        public Dictionary<string, string> Registry { get; } = new();
        public List<string> Downloads { get; } = new();
        public Action RunProgram { get; set; } = () => { };
        public int ProgramsRun { get; private set; }
        public bool DownloadStalls { get; set; }

        public BssServiceProvider CreateProvider() => BssServiceProviderTests.Create(services =>
        {
            services.AddSingleton<IPcGameLibraryUtil>(this);
            services.AddSingleton(Stand.Of<IGatewayClientModule>(("GetWpkDeliveryInfoAsync", args =>
                Task.FromResult<WpkDeliveryInfo?>(WpkDeliveryInfo.CreatePmi(
                    new PmiArtifact { DownloadUrl = "https://wpk.test/" + args[0] })))));
            services.AddSingleton(Stand.Of<IHttpRequestManager>(("SendGetAsync", args =>
            {
                Downloads.Add((string)args[0]!);
                var respond = (Func<HttpResponseMessage, Task<FileInfo>>)args[1]!;
                return DownloadStalls
                    ? Task.Delay(System.Threading.Timeout.Infinite, (CancellationToken)args[2]!)
                        .ContinueWith(_ => new FileInfo("none"), TaskContinuationOptions.OnlyOnRanToCompletion)
                    : respond(new HttpResponseMessage { Content = new ByteArrayContent(DeveloperInstalledWpk()) });
            })));
            services.AddSingleton(Stand.Of<IWindowedProcessWrapperUtil>(("StartOrResume", _ =>
            {
                ProgramsRun++;
                RunProgram();
                return null;
            })));
        });

        public PcGameLibraryScope CreateLibrary(BssServiceProvider provider,
            MutableProtoObservable<PcGameLibraryModuleState> state)
        {
            IAccountController account = null!;
            var authenticated = Stand.Of<IAuthenticatedAccountController>();
            account = Stand.Of<IAccountController>(("GetAuthenticatedScope",
                _ => Root.WhenActive().JustProvide(authenticated)));
            var library = new PcGameLibraryScope(LibraryId, Root.WhenActive().JustProvide(account), state,
                provider.GetService<PmiGameInstaller>());
            Root.Adopt(library);
            return library;
        }

        public string LocateGameExeFullPath(LaunchingDetails launchingDetails) =>
            FindRegValue(launchingDetails.LaunchRegistryLocation) is { } directory
                ? directory + "\\" + launchingDetails.ExecutableFilename
                : null!;

        public string FindRegValue(RegistryLocation registryLocation, string defaultValue = null!) =>
            Registry.GetValueOrDefault(registryLocation.Path + "\\" + registryLocation.ValueName, defaultValue);

        public Microsoft.Win32.RegistryKey FindRegKey(RegistryLocation registryLocation) =>
            throw new PlatformNotSupportedException();

        private static byte[] DeveloperInstalledWpk()
        {
            using var bytes = new MemoryStream();
            using (var zip = new ZipArchive(bytes, ZipArchiveMode.Create))
            {
                using (var config = zip.CreateEntry("PackageConfig.pb").Open())
                {
                    new PackageConfig { Type = PackageConfig.Types.PackageType.DeveloperInstalled }.WriteTo(config);
                }
                zip.CreateEntry("installer/InstallerDownloadConfig.pb");
                zip.CreateEntry("installer/installer.exe");
            }
            return bytes.ToArray();
        }
    }
}

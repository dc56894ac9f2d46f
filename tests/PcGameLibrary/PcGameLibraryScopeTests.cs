using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.Client;
using Google.Hpe.Service.Instances;
using Google.Hpe.Service.Tests.Service;
using Google.Hpe.Service.Tests.Support;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.GatewayClient.Api;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Games.Service.PcGameLibrary.PcGameLibraryState;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Win32;
using Xunit;
using Result = Google.Play.Games.Service.PcGameLibrary.Api.PcGameState.Types.InstallSession.Types.Finished.Types.Result;

namespace Google.Hpe.Service.Tests.PcGameLibrary;

/// <summary>
/// The PC (PMI) games of the signed-in account's instance, installed from what the remote servers' stand-in delivers:
/// its game's WPK (stubs/RemoteServers/Data/StandInGame.wpk), whose installer, a shell script, records the install
/// with the registry's command-line tool. The registry stands in at its interfaces: the tool (a script on the PATH)
/// and the program's reads keep its values as files.
/// </summary>
[Collection(RemoteServersCollection.Name)]
public class PcGameLibraryScopeTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
    private readonly RemoteServersStandIn _servers;

    public PcGameLibraryScopeTests(RemoteServersStandIn servers) => _servers = servers;

    [Fact(Skip = Edition.ConsumerOnly)]
    public async Task AnInstallRunsTheDeliveredWpksInstaller_AndTheUninstallLinkRunsTheUninstallerItRecorded()
    {
        using var machine = new Machine();
        await using var provider = BssServiceProviderTests.Create(machine.Replace, _servers.FlagsOverrideArg);
        var (library, game) = await SignedInLibraryAsync(provider);

        library.InstallGame(new InstallGameRequest
            { PackageName = game.PackageName, PackageType = InstallGameRequest.Types.PackageType.Pmi, DynastyMetadata = game.DynastyMetadata });
        var installed = await GameAsync(provider, game.PackageName, g => g.IsInstallComplete);

        Assert.Equal(Path.Combine(machine.LocalAppData, "StandInGame", "StandInGame.exe"), installed.Installed.LauncherPath);
        Assert.True(File.Exists(installed.Installed.LauncherPath));
        Assert.Equal(Result.Success, installed.InstallSession.Finished.Result);
        Assert.True(library.GetPcGameControllerScope(game.PackageName).IsValid);

        Assert.True(await provider.GetService<IPcGameLibraryModule>().UninstallGameAsync(game.PackageName).WaitAsync(Timeout));
        await GameAsync(provider, game.PackageName, g => g == null);
        Assert.False(Directory.Exists(Path.Combine(machine.LocalAppData, "StandInGame")));
    }

    /// <summary>
    /// A game the servers deliver no WPK for stays in the library as failed, and the client's library state says so;
    /// a cancelled install leaves the library.
    /// </summary>
    [Fact(Skip = Edition.ConsumerOnly)]
    public async Task AFailedInstallReachesTheClientAsFailed_ACancelledOneLeavesTheLibrary()
    {
        using var machine = new Machine();
        await using var provider = BssServiceProviderTests.Create(machine.Replace, _servers.FlagsOverrideArg);
        var (library, game) = await SignedInLibraryAsync(provider);

        library.InstallGame(new InstallGameRequest { PackageName = "com.example.undelivered", DynastyMetadata = game.DynastyMetadata });
        await GameAsync(provider, "com.example.undelivered", g => g?.InstallSession?.Finished != null);
        var instances = await provider.GetService<IInstancesModule>().ObservableState.GetCurrentStateAsync();
        var sent = LibraryStatePublisher.GetLibraryState(instances.ForegroundInstanceId, instances,
            await provider.GetService<Google.Hpe.Service.AppLibrary.IAppLibraryModule>().ObservableAppLibraryModuleState.GetCurrentStateAsync(),
            await provider.GetService<IPcGameLibraryStateModule>().GetPcGameLibraryModuleState().GetCurrentStateAsync());
        var failed = sent.PcGameLibrary.PcGames["com.example.undelivered"];
        Assert.Equal((Result.Failure, false), (failed.InstallSession.Finished.Result, failed.IsInstallComplete));
        Assert.False(library.GetPcGameControllerScope("com.example.undelivered").IsValid);

        var cancelled = library.InstallGame(new InstallGameRequest { PackageName = game.PackageName, DynastyMetadata = game.DynastyMetadata });
        await library.CancelInstallAsync(new CancelInstallRequest { PackageName = game.PackageName });
        await cancelled.WaitForInvalidationAsync().WaitAsync(Timeout);
        Assert.Null(await GameAsync(provider, game.PackageName, g => g == null));
        Assert.False(Directory.Exists(Path.Combine(machine.LocalAppData, "StandInGame")));
    }

    /// <summary>
    /// The program started, the servers' account signed in as a new user does, and its instance's PC game library;
    /// with the game the servers offer.
    /// </summary>
    private async Task<(IPcGameLibraryController, Google.Play.Gateway.Adapter.Battlestar.V1.Proto.DynastyGame)>
        SignedInLibraryAsync(BssServiceProvider provider)
    {
        await ProgramStages.ActivateAllAsync();
        var account = await _servers.SignInAsForegroundAsync(provider);
        var instancesModule = provider.GetService<IInstancesModule>();
        var instances = await RunningProgram.ActiveAsync(instancesModule.Controller);
        var state = await instancesModule.ObservableState.WaitUntil(s => s.ForegroundInstanceId != null, CancellationToken.None)
            .WaitAsync(Timeout);
        var instance = await RunningProgram.ActiveAsync(instances.GetInstanceScope(state.ForegroundInstanceId));
        var library = await RunningProgram.ActiveAsync(instance.PcGameLibraryScope);
        var games = await provider.GetService<IGatewayClientModule>().GetDynastyGamesAsync(
            await RunningProgram.ActiveAsync(account.GetAuthenticatedScope()), CancellationToken.None);
        return (library, games!.Single());
    }

    /// <summary>The game in the PC game libraries once <paramref name="condition"/> holds for it (null: not there).</summary>
    private static async Task<PcGameState?> GameAsync(BssServiceProvider provider, string packageName,
        Func<PcGameState?, bool> condition)
    {
        var state = await provider.GetService<IPcGameLibraryStateModule>().GetPcGameLibraryModuleState().WaitUntil(s =>
            condition(s.PcGameLibraries.Values.SelectMany(l => l.PcGames.Values).FirstOrDefault(g => g.PackageName == packageName)),
            CancellationToken.None).WaitAsync(Timeout);
        return state.PcGameLibraries.Values.SelectMany(l => l.PcGames.Values).FirstOrDefault(g => g.PackageName == packageName);
    }

    /// <summary>
    /// The machine the games install on: the user's local app data is a fresh folder, and the registry keeps its values
    /// as files under a folder of its own (hive\key\value), written by its command-line tool (reg add, reg delete: a
    /// script put first on the PATH) and read by the program. The environment is put back when disposed.
    /// </summary>
    private sealed class Machine : IDisposable, IRegistryUtils, IJobObject
    {
        private readonly string? _path = Environment.GetEnvironmentVariable("PATH");
        private readonly string? _localAppData = Environment.GetEnvironmentVariable("LOCALAPPDATA");
        private readonly string _tools = Directory.CreateTempSubdirectory().FullName;

        public Machine()
        {
            LocalAppData = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(_tools, "reg"), """
                #!/bin/sh
                key="$(dirname "$0")/registry/$(printf %s "$2" | tr '\\' /)"
                case "$1" in
                  add) mkdir -p "$key" && printf %s "$6" > "$key/$4" ;;
                  delete) rm -rf "$key" ;;
                esac
                """);
            File.SetUnixFileMode(Path.Combine(_tools, "reg"), (UnixFileMode)0b111_101_101);
            Environment.SetEnvironmentVariable("PATH", _tools + Path.PathSeparator + _path);
            Environment.SetEnvironmentVariable("LOCALAPPDATA", LocalAppData);
        }

        public string LocalAppData { get; }

        public void Replace(IServiceCollection services)
        {
            services.RemoveAll<IRegistryUtils>();
            services.AddSingleton<IRegistryUtils>(this);
            services.RemoveAll<IJobObject>();
            services.AddSingleton<IJobObject>(this);
        }

        public object? GetRegistryValue(string keyPath, string name, object? defaultValue,
            RegistryHive hive = RegistryHive.LocalMachine, RegistryView view = RegistryView.Registry64)
        {
            var file = Path.Combine(_tools, "registry", hive == RegistryHive.CurrentUser ? "HKCU" : "HKLM",
                Path.Combine(keyPath.Split('\\')), name);
            return File.Exists(file) ? File.ReadAllText(file) : defaultValue;
        }

        public T GetRegistryValue<T>(string keyPath, string name, T defaultValue,
            RegistryHive hive = RegistryHive.LocalMachine, RegistryView view = RegistryView.Registry64) =>
            GetRegistryValue(keyPath, name, defaultValue, hive, view) is T value ? value : defaultValue;

        public RegistryKey? GetRegistryKey(string keyPath, RegistryHive hive = RegistryHive.LocalMachine,
            RegistryView view = RegistryView.Registry64, bool writable = false) => null;

        /// <summary>The installers run as the program's children (the job object ends them with it).</summary>
        public void AddProcess(System.Diagnostics.Process process)
        {
        }

        public IJobObject CreateChildObject() => this;

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PATH", _path);
            Environment.SetEnvironmentVariable("LOCALAPPDATA", _localAppData);
        }
    }
}

using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Service.AppShortcuts;
using Google.Hpe.Service.Tests.Service;
using Google.Hpe.Service.Tests.Support;
using Google.Play.Games.DataStore;
using Google.Play.Games.Encryption;
using Google.Play.Games.ShellUtils;
using Google.Protobuf;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Google.Hpe.Service.Tests.AppShortcuts;

[Collection(ProgramStages.Name)]
public sealed class AppShortcutsJobTests
{
    /// <summary>
    /// A game the user installed in an earlier run, as the app library kept it, gets its desktop shortcut from the
    /// shortcuts module at start (the user settings' default asks for one): a shortcut named after the game that
    /// launches it. (The shell that writes .lnk files is Windows': a stand-in records what it is asked to write.)
    /// </summary>
    [Fact]
    public async Task AnInstalledGameGetsADesktopShortcutThatLaunchesIt()
    {
        await using var provider = BssServiceProviderTests.Create(services =>
        {
            services.AddSingleton(CallRecorder.Of<IShortcutUtil>());
            // The shortcuts' state is kept in the Windows registry: here it is kept nowhere.
            services.AddSingleton<IAppShortcutsStateStore>(new NoOpAppShortcutsStateStore());
        });
        var library = new AppLibraryModuleState();
        library.AndroidGameLibraries["library"] = new AndroidGameLibraryState
        {
            LibraryId = new AppLibraryId { Id = "library" },
            AndroidGames =
            {
                ["com.example.game"] = new SingleApp
                {
                    PackageName = "com.example.game",
                    InstalledApp = new LibraryApp(),
                    GameMetadata = new GameMetadata { Title = "Example Game" },
                },
            },
        };
        await provider.GetService<IDataStore>().ReplaceAppLibraryAsync(new AppLibraryRowData
        {
            AppLibraryState = provider.GetService<IByteEncryptionManager>().Encrypt(library.ToByteArray()),
        });
        var shortcuts = provider.GetService<IAppShortcutsModule>();
        await ProgramStages.ActivateAllAsync();

        var shell = CallRecorder.Of(provider.GetService<IShortcutUtil>());
        for (var i = 0; i < 300 && !shortcuts.GetPackagesWithCreatedDesktopShortcuts().Contains("com.example.game"); i++)
        {
            await Task.Delay(100);
        }
        Assert.Contains("com.example.game", shortcuts.GetPackagesWithCreatedDesktopShortcuts());
        List<ShortcutDetails> written;
        lock (shell.Calls)
        {
            written = shell.Calls.Where(c => c.Method == nameof(IShortcutUtil.CreateShortcutAsync))
                .Select(c => (ShortcutDetails)c.Args[0]!).ToList();
        }
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        var shortcut = Assert.Single(written, d => Path.GetDirectoryName(d.PathName.Value) == desktop);
        Assert.Equal("Example Game.lnk", Path.GetFileName(shortcut.PathName.Value));
        Assert.StartsWith("googleplaygames://launch/?id=com.example.game&", shortcut.Target.Value);
    }
}

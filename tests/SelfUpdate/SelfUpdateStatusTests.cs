using Google.Hpe.Service.SelfUpdate;
using Google.Hpe.Service.Tests.Service;
using Google.Hpe.Service.Tests.Support;
using Google.Hpe.Service.UserSettings;
using Google.Hpe.Shared.V1;
using Google.Play.Games.OmahaInteg;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Resources;
using Xunit;
using Settings = Google.Hpe.Service.Properties.Settings;

namespace Google.Hpe.Service.Tests.SelfUpdate;

/// <summary>
/// The program's own update through the updater's stand-in, answering from a local update folder that holds a newer
/// version of the installed variant.
/// </summary>
[Collection(ProgramStages.Name)]
public sealed class SelfUpdateStatusTests : IDisposable
{
    private static readonly TimeSpan _timeout = TimeSpan.FromSeconds(30);
    private readonly string _updateFolder = Settings.Default.LocalUpdateFolder;
    private readonly DirectoryInfo _updates = Directory.CreateTempSubdirectory();
    private readonly UpdaterManagedInstall _machine = new(InstallVariant.Full);

    public SelfUpdateStatusTests()
    {
        var package = _updates.CreateSubdirectory(Path.Combine("Full", "2.0.0"));
        File.WriteAllBytes(Path.Combine(package.FullName, "service.exe"), new byte[1000]);
        Settings.Default.LocalUpdateFolder = _updates.FullName;
    }

    public void Dispose()
    {
        Settings.Default.LocalUpdateFolder = _updateFolder;
        _updates.Delete(recursive: true);
    }

    [Fact]
    public async Task TheAboutBoxChecks_DownloadsWithProgressAndStagesTheUpdate_ThenOffersTheRelaunch()
    {
        await using var provider = BssServiceProviderTests.Create(_machine.Replace);
        var module = provider.GetService<ISelfUpdateModule>();
        var shown = new List<(SelfUpdateState State, string Text)>();
        using var closed = new CancellationTokenSource();
        // The about box's status label: each state's text (GetStatusText throws for a state it doesn't know).
        var label = Task.Run(async () =>
        {
            await foreach (var (_, state) in module.ObservableSelfUpdateState.AllChangesAsync(closed.Token))
            {
                lock (shown) shown.Add((state.Clone(), state.GetStatusText()));
            }
        });
        await ProgramStages.ActivateAllAsync();

        // The about box opens: no update notifications, idle checks paused, then "Check for update" until the
        // updater answers (the module may be busy a moment applying the auto-update setting).
        module.SelfUpdateController.EnableUpdateAvailableEvents = false;
        module.SelfUpdateController.PauseIdleUpdateChecks(closed.Token);
        await WaitUntilAsync(module, s => s.OmahaUpdateStatus == OmahaUpdateStatus.UpdateAvailable
            && s.ModuleState == ModuleState.Idle && s.AppliedAutoUpdateEnabled, module.SelfUpdateController.CheckForUpdate);
        Assert.Equal("2.0.0", module.ObservableSelfUpdateState.GetCurrentState().NextVersion);

        // "Download": the update is downloaded, installed and staged; the about box then offers the relaunch.
        module.SelfUpdateController.StartUpdate();
        var staged = await WaitUntilAsync(module,
            s => s.ModuleState == ModuleState.Idle && s.OmahaUpdateStatus != OmahaUpdateStatus.UpdateAvailable);
        Assert.Equal("2.0.0", staged.StagedVersion);
        Assert.Equal((int)InstallVariant.Full, _machine.Registry[@"Software\Google\StagedVariant"]);

        // The label catches up with the staged state before the about box closes.
        bool Staged()
        {
            lock (shown) return shown.Any(s => s.State.StagedVersion == "2.0.0");
        }
        for (var i = 0; i < 300 && !Staged(); i++)
        {
            await Task.Delay(100);
        }
        closed.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => label.WaitAsync(_timeout));
        lock (shown)
        {
            Assert.Contains(shown, s => s.State.ModuleState == ModuleState.Updating
                && s.Text == StringResources.SelfUpdateDownloading.Replace("{DOWNLOADED_PERCENTAGE}", "100"));
            Assert.Contains(shown, s => s.State.OmahaUpdateStatus == OmahaUpdateStatus.InstallComplete);
        }
    }

    [Fact]
    public async Task TurningAutoUpdateOff_IsRecordedWithTheUpdater()
    {
        await using var provider = BssServiceProviderTests.Create(_machine.Replace);
        var module = provider.GetService<ISelfUpdateModule>();
        await ProgramStages.ActivateAllAsync();
        // At the start the updater takes the user's setting (on).
        await WaitUntilAsync(module, s => s.AppliedAutoUpdateEnabled && s.ModuleState == ModuleState.Idle);

        var settings = await RunningProgram.ActiveAsync(provider.GetService<IUserSettingsModule>().Controller);
        settings.ProcessChangeUserSettingsRequest(new ChangeUserSettingsRequest
        {
            UserSettings = { new ChangeUserSettingsRequest.Types.UserSetting { BattlestarAutoUpdateEnabled = false } },
        });

        await WaitUntilAsync(module, s => !s.AppliedAutoUpdateEnabled);
        Assert.Equal("audisabled", _machine.Registry[@"SOFTWARE\WOW6432Node\Google\Update\ClientState\{app}\ap"]);
    }

    /// <summary>The first state that meets <paramref name="condition"/>, doing <paramref name="ask"/> meanwhile.</summary>
    private static async Task<SelfUpdateState> WaitUntilAsync(ISelfUpdateModule module,
        Func<SelfUpdateState, bool> condition, Action? ask = null)
    {
        var deadline = DateTime.UtcNow + _timeout;
        while (!condition(module.ObservableSelfUpdateState.GetCurrentState()))
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            ask?.Invoke();
            await Task.Delay(100);
        }
        return module.ObservableSelfUpdateState.GetCurrentState();
    }
}

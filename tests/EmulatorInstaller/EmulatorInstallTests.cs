using Google.Hpe.Service.EmulatorInstaller;
using Google.Hpe.Service.Tests.SelfUpdate;
using Google.Hpe.Service.Tests.Service;
using Google.Hpe.Service.Tests.Support;
using Google.Play.Games.Observables;
using Google.Play.Games.OmahaInteg;
using Xunit;
using Settings = Google.Hpe.Service.Properties.Settings;

namespace Google.Hpe.Service.Tests.EmulatorInstaller;

[Collection(ProgramStages.Name)]
public sealed class EmulatorInstallTests : IDisposable
{
    private readonly string _updateFolder = Settings.Default.LocalUpdateFolder;
    private readonly DirectoryInfo _updates = Directory.CreateTempSubdirectory();

    public void Dispose()
    {
        Settings.Default.LocalUpdateFolder = _updateFolder;
        _updates.Delete(recursive: true);
    }

    [Fact]
    public async Task FromTheStart_TheEmulatorComponentIsInstalledThroughTheUpdater_AndTakesEffectOnRestart()
    {
        // A machine with the fast variant, and an update folder holding the full one.
        var package = _updates.CreateSubdirectory(Path.Combine("Full", "1.0.0"));
        File.WriteAllBytes(Path.Combine(package.FullName, "emulator.zip"), new byte[4096]);
        Settings.Default.LocalUpdateFolder = _updates.FullName;
        var machine = new UpdaterManagedInstall(InstallVariant.Fast);
        await using var provider = BssServiceProviderTests.Create(machine.Replace);

        // Started with the Visible stage, as the program's eager service starts it.
        var installer = provider.GetService<IEmulatorInstallerModule>();
        await ProgramStages.ActivateAllAsync();

        var installed = await installer.State.WaitUntil(s => s.StageCase == EmulatorInstallerState.StageOneofCase.Installed,
            CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(30));
        Assert.True(installed.Installed.RestartRequired);
        Assert.Equal((int)InstallVariant.Full, machine.Registry[@"Software\Google\StagedVariant"]);
    }
}

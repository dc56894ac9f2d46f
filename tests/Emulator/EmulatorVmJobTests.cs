using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Service.Tests.Support;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Xunit;
using StoppingReason = Google.Hpe.Service.KiwiEmulator.Stopping.Types.StoppingReason;

namespace Google.Hpe.Service.Tests.Emulator;

/// <summary>
/// The emulator's jobs, from the kiwi emulator module as the container creates it, through the launch of the VM
/// process and the pipes it connects to, to the emulator VM stand-in and back.
/// </summary>
[Collection(EmulatorVmStandIn.Name)]
public class EmulatorVmJobTests
{
    private static readonly TimeSpan _timeout = EmulatorVmStandIn.Timeout;

    [Fact]
    public async Task StartLaunchesTheVmWhichBootsAndConnectsHealthy()
    {
        await using var provider = EmulatorVmStandIn.Create();
        var (module, controller) = await ControllerAsync(provider);

        var result = await controller.StartAsync().WaitAsync(_timeout);

        Assert.True(result.IsSuccess(), result.ToString());
        var state = await WaitUntilAsync(module, s => s.Running?.SessionInfo.AndroidBootProgress == 100 &&
            s.Running.HealthStatus == HealthStatus.Healthy && s.Guest == Connected && s.Host == Connected);
        // The VM's own state and the guest's user reached the service.
        Assert.NotEqual(0, state.KiwiVmState.WindowState.Hwnd);
        Assert.Equal(0, state.AndroidUserStates[0].Apps.InstalledApps.Count);
    }

    [Fact]
    public async Task StopShutsTheGuestDownAndTheVmExitsOnItsOwn()
    {
        await using var provider = EmulatorVmStandIn.Create();
        var (module, controller) = await StartedAsync(provider);
        var exited = new TaskCompletionSource<EmulatorExitArgs>();
        module.EmulatorExited += (_, args) => exited.TrySetResult(args);

        Assert.True(await controller.StopAsync(StoppingReason.ProcessExit).WaitAsync(_timeout));

        var exit = await exited.Task.WaitAsync(_timeout);
        Assert.Equal(0, exit.ExitCode);
        Assert.Equal(EmulatorExitMethod.Userquit, exit.ExitMethod);
        Assert.True(module.ObservableKiwiEmulatorState.GetCurrentState().IsNotRunning());
    }

    [Fact]
    public async Task AnInstalledGameLaunchesAndAGameNotInstalledDoesNot()
    {
        await using var provider = EmulatorVmStandIn.Create();
        var (module, _) = await StartedAsync(provider);
        var requests = module.RequestController;
        var user = new AndroidUserId { Id = 0 };

        Assert.True(await requests.InstallAsync(new InstallGameRequest { PackageName = "com.example.game", UserId = user }));
        await WaitUntilAsync(module, s => s.AndroidUserStates[0].Apps.InstalledApps.Any(a => a.PackageName == "com.example.game"));

        Assert.True(await requests.LaunchAsync(new LaunchGamePcsRequest { PackageName = "com.example.other", UserId = user }));
        Assert.True(await requests.LaunchAsync(new LaunchGamePcsRequest { PackageName = "com.example.game", UserId = user }));
        var state = await WaitUntilAsync(module, s => s.AndroidUserStates[0].Tasks.RunningTasks.Count > 0);
        var task = Assert.Single(state.AndroidUserStates[0].Tasks.RunningTasks);
        Assert.Equal(("com.example.game", true), (task.PackageName, task.IsForeground));

        Assert.True(await requests.UninstallAsync(new UninstallGameRequest { PackageName = "com.example.game", UserId = user }));
        await WaitUntilAsync(module, s => s.AndroidUserStates[0].Apps.InstalledApps.Count == 0);
    }

    private static KiwiEmulatorState.Types.ConnectionStatus Connected => KiwiEmulatorState.Types.ConnectionStatus.Connected;

    internal static async Task<(IKiwiEmulatorModule, IKiwiEmulatorController)> ControllerAsync(BssServiceProvider provider)
    {
        var module = provider.GetService<IKiwiEmulatorModule>();
        await module.Controller.WaitForActivationAsync().WaitAsync(_timeout);
        return (module, module.Controller.GetValue());
    }

    /// <summary>The emulator started, its guest connected and booted.</summary>
    internal static async Task<(IKiwiEmulatorModule, IKiwiEmulatorController)> StartedAsync(BssServiceProvider provider)
    {
        var (module, controller) = await ControllerAsync(provider);
        Assert.True((await controller.StartAsync().WaitAsync(_timeout)).IsSuccess());
        await WaitUntilAsync(module, s => s.Guest == Connected && s.Running?.SessionInfo.AndroidBootProgress == 100);
        return (module, controller);
    }

    internal static Task<KiwiEmulatorState> WaitUntilAsync(IKiwiEmulatorModule module, Func<KiwiEmulatorState, bool> condition) =>
        module.ObservableKiwiEmulatorState.WaitUntil(condition, CancellationToken.None).WaitAsync(_timeout);
}

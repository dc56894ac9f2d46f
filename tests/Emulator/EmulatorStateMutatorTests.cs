using Google.Hpe.Service.Emulator;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Service.Tests.Support;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Emulator.API;
using Xunit;
using ConnectionStatus = Google.Hpe.Service.KiwiEmulator.KiwiEmulatorState.Types.ConnectionStatus;

namespace Google.Hpe.Service.Tests.Emulator;

/// <summary>
/// The emulator state the service shows is copied from the emulator process's state; its boot progress is what the
/// client's progress bar shows while the emulator (the VM stand-in, through the container's emulator module) starts.
/// </summary>
[Collection(EmulatorVmStandIn.Name)]
public class EmulatorStateMutatorTests
{
    private static readonly TimeSpan _timeout = EmulatorVmStandIn.Timeout;

    [Fact]
    public async Task BootProgressFollowsTheGuestThenThePlayStoreThenTheAccounts()
    {
        await using var provider = EmulatorVmStandIn.Create();
        var module = provider.GetService<IEmulatorModule>();
        var controller = await RunningProgram.ActiveAsync(module.Controller);
        var seen = new List<(ConnectionStatus Guest, int Android, int Shown)>();
        var booted = module.ObservableEmulatorState.WaitUntil(s =>
        {
            if (s.IsRunning())
            {
                seen.Add((s.Guest, s.Running.SessionInfo?.AndroidBootProgress ?? 0, s.BootProgress));
            }
            return s.Guest == ConnectionStatus.Connected && s.AndroidUserStates.ContainsKey(0);
        }, CancellationToken.None);
        Assert.True(await controller.StartEmulatorAsync(show: false).WaitAsync(_timeout));
        var state = await booted.WaitAsync(_timeout);

        // While the guest is not connected: 5 plus three quarters of Android's own progress.
        var beforeTheGuest = seen.Where(s => s.Guest != ConnectionStatus.Connected).ToList();
        Assert.Contains(beforeTheGuest, s => s.Android > 0);
        Assert.All(beforeTheGuest, s => Assert.Equal(5 + s.Android * 3 / 4, s.Shown));
        // The Play Store has its device id, but no account is signed in: short of done.
        Assert.NotEqual(0UL, state.AndroidUserStates[0].PhoneskyReadinessState.DeviceId);
        Assert.Equal(90, state.BootProgress);

        // An account signs in, as the Android user's account adder asks: done.
        var requests = (IEmulatorAndroidUserRequestsController)await RunningProgram.ActiveAsync(controller.GetEmulatorReadyScope());
        Assert.True(await requests.AddAccountAsync(new AddAccountRequest
            { UserId = new AndroidUserId { Id = 0 }, Email = "player@example.com", AuthCode = "code" }));
        Assert.True(await module.ObservableEmulatorState.WaitUntil(s => s.BootProgress == 100, _timeout));

        // A stop starts the next run from zero.
        Assert.True(await controller.StopEmulatorAsync(Stopping.Types.StoppingReason.NormalExit).WaitAsync(_timeout));
        Assert.Equal(0, (await module.ObservableEmulatorState.WaitUntil(s => s.IsNotRunning(), CancellationToken.None)
            .WaitAsync(_timeout)).BootProgress);
    }
}

using System.Reflection;
using Google.Hpe.Service.Emulator;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Service.V1;
using Google.Play.Games.Observables;
using Xunit;
using ConnectionStatus = Google.Hpe.Service.KiwiEmulator.KiwiEmulatorState.Types.ConnectionStatus;

namespace Google.Hpe.Service.Tests.Emulator;

/// <summary>
/// The emulator state the service shows is copied from the emulator process's state; its boot progress is what the
/// client's progress bar shows while the emulator starts.
/// </summary>
public class EmulatorStateMutatorTests
{
    private static readonly TimeSpan _timeout = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task BootProgressFollowsTheGuestThenThePlayStoreThenTheAccounts()
    {
        var kiwiState = new MutableProtoObservable<KiwiEmulatorState>(new KiwiEmulatorState { NotRunning = new() });
        var emulatorState = new MutableProtoObservable<EmulatorState>(new EmulatorState { NotRunning = new() });
        using var stop = new CancellationTokenSource();
        _ = new EmulatorStateMutator(KiwiModuleStandIn.Of(kiwiState.AsStateObservable), emulatorState, stop.Token);

        async Task ExpectProgressAsync(int progress, Action<KiwiEmulatorState> change)
        {
            kiwiState.Mutate(state =>
            {
                change(state);
                return true;
            });
            Assert.True(await emulatorState.WaitUntil(s => s.BootProgress == progress, _timeout),
                $"expected {progress}, got {emulatorState.GetCurrentState().BootProgress}");
        }

        // While the guest is not connected: 5 plus three quarters of Android's own progress.
        await ExpectProgressAsync(35, s =>
        {
            s.Running = new() { HealthStatus = HealthStatus.Healthy, SessionInfo = new() { AndroidBootProgress = 40 } };
            s.Guest = ConnectionStatus.NotConnected;
        });
        Assert.True(emulatorState.GetCurrentState().IsRunningHealthy());

        // Connected, but the Play Store has no device id yet: the whole Android share.
        await ExpectProgressAsync(80, s =>
        {
            s.Guest = ConnectionStatus.Connected;
            s.AndroidUserStates[0] = new AndroidUserState
            {
                PhoneskyReadinessState = new(), AndroidAccounts = new(),
            };
        });

        // A device id without any signed-in account stops short of done.
        await ExpectProgressAsync(90, s => s.AndroidUserStates[0].PhoneskyReadinessState.DeviceId = 7);

        await ExpectProgressAsync(100, s => s.AndroidUserStates[0].AndroidAccounts.Accounts.Add(new AccountInfo()));

        // A stop starts the next run from zero.
        kiwiState.Mutate(s =>
        {
            s.Stopping = new() { StoppingReason = Stopping.Types.StoppingReason.Shutdown };
            return true;
        });
        kiwiState.Mutate(s =>
        {
            s.NotRunning = new();
            return true;
        });
        Assert.True(await emulatorState.WaitUntil(s => s.IsNotRunning() && s.BootProgress == 0, _timeout));
    }

    /// <summary>The emulator process module, answering only with its state.</summary>
    public class KiwiModuleStandIn : DispatchProxy
    {
        private IStateObservable<KiwiEmulatorState> _state = null!;

        public static IKiwiEmulatorModule Of(IStateObservable<KiwiEmulatorState> state)
        {
            var module = Create<IKiwiEmulatorModule, KiwiModuleStandIn>();
            ((KiwiModuleStandIn)(object)module)._state = state;
            return module;
        }

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) =>
            targetMethod?.Name == "get_" + nameof(IKiwiEmulatorModule.ObservableKiwiEmulatorState)
                ? _state
                : throw new NotSupportedException(targetMethod?.Name);
    }
}

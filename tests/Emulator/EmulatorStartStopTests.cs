using System.Diagnostics;
using System.Reflection;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.Tests;
using Google.Hpe.Service.Emulator;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Service.Tests.Service;
using Google.Hpe.Service.Tests.Support;
using Google.Play.Games.Observables;
using Xunit;
using ConnectionStatus = Google.Hpe.Service.KiwiEmulator.KiwiEmulatorState.Types.ConnectionStatus;
using StoppingReason = Google.Hpe.Service.KiwiEmulator.Stopping.Types.StoppingReason;

namespace Google.Hpe.Service.Tests.Emulator;

/// <summary>
/// The jobs "start the VM" and "stop the VM": the process controller and the emulator as the container's factories
/// make them, the emulator state copied by the state mutator, the VM process standing in behind the emulator
/// controller.
/// </summary>
public class EmulatorStartStopTests
{
    private static readonly TimeSpan _timeout = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task AStartedVmRunsUntilItsHealthFails_ThenItIsStoppedAndCanStartAgain()
    {
        await using var provider = BssServiceProviderTests.Create();
        var root = TestScope.CreateActive();
        var kiwiState = new MutableProtoObservable<KiwiEmulatorState>(new KiwiEmulatorState { NotRunning = new() });
        var emulatorState = new MutableProtoObservable<EmulatorState>(new EmulatorState { NotRunning = new() });
        var vm = VmStandIn.Of(kiwiState, root, out var stops);
        var controller = provider.GetService<EmulatorProcessController.Factory>()
            .Create(vm, emulatorState, new EmulatorStateMutator(vm, emulatorState, root.InvalidationToken));
        root.Adopt(controller);

        Assert.True(await controller.StartEmulatorAsync().WaitAsync(_timeout));
        await controller.WaitUntilEmulatorReadyScopeAvailableAsync(CancellationToken.None).WaitAsync(_timeout);
        var readyScope = controller.GetEmulatorReadyScope();

        // Running, the VM not yet connected: not a failure. Connected: healthy.
        Assert.True(await emulatorState.WaitUntil(s => s.Running?.HealthStatus == HealthStatus.NotReady, _timeout));
        await Task.Delay(200);
        Assert.Empty(stops);
        SetHealth(kiwiState, HealthStatus.Healthy);
        Assert.True(await emulatorState.WaitUntil(s => s.IsRunningHealthy(), _timeout));
        Assert.True(readyScope.IsActive);
        Assert.Empty(stops);

        // The VM stops answering its health requests: it is stopped.
        SetHealth(kiwiState, HealthStatus.VmUnhealthy);
        await readyScope.WaitForInvalidationAsync().WaitAsync(_timeout);
        Assert.Equal(StoppingReason.HealthFailure, Assert.Single(stops));
        Assert.Equal(StoppingReason.HealthFailure,
            Assert.IsType<EmulatorStoppingReason>(readyScope.FindInvalidationReason()).KiwiStoppingReason);

        // The next ready scope waits for the next start.
        Assert.True(await controller.StartEmulatorAsync().WaitAsync(_timeout));
        await controller.WaitUntilEmulatorReadyScopeAvailableAsync(CancellationToken.None).WaitAsync(_timeout);
        Assert.NotSame(readyScope, controller.GetEmulatorReadyScope());
        Assert.True(await controller.StopEmulatorAsync(StoppingReason.NormalExit).WaitAsync(_timeout));
        root.Invalidate();
    }

    [Fact]
    public async Task AStopEndsOnceTheGuestAcpiDaemonIsConnected_WithoutWaitingOutItsTimeout()
    {
        await using var provider = BssServiceProviderTests.Create();
        var kiwiState = new MutableProtoObservable<KiwiEmulatorState>(new KiwiEmulatorState
        {
            // As the ACPI daemon's readiness in the boot log sets it.
            Running = new() { HealthStatus = HealthStatus.Healthy }, GuestAcpi = ConnectionStatus.Connected,
        });
        var emulator = provider.GetService<IKiwiEmulator.IFactory>().Create(CallRecorder.Of<IKiwiEmulatorModule>(),
            kiwiState, CallRecorder.Of<Play.Games.Service.Phenotype.IPhenotypeFlagsController>(),
            CallRecorder.Of<Play.Games.Service.Phenotype.IPhenotypeController>(),
            CallRecorder.Of<Google.Hpe.Service.SystemSettings.IHardwareProvider>(), CallRecorder.Of<IKiwiEmulatorScopedController>(),
            CallRecorder.Of<Google.Hpe.Service.SystemCompatibility.IHypervisorController>(),
            CallRecorder.Of<Play.Games.Metrics.IRecorderLogger>(), CallRecorder.Of<Play.Games.Metrics.IRecorderState>(),
            () => new IKiwiEmulator.GracefulExitDetails(false), false);

        var watch = Stopwatch.StartNew();
        Assert.True(await emulator.StopAsync(StoppingReason.NormalExit).WaitAsync(_timeout));
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5), watch.Elapsed.ToString());
        Assert.True(kiwiState.GetCurrentState().IsNotRunning());
        Assert.Equal(HealthStatus.Healthy, kiwiState.GetCurrentState().NotRunning.LastKnownHealthStatus);
    }

    private static void SetHealth(MutableProtoObservable<KiwiEmulatorState> kiwiState, HealthStatus health) =>
        kiwiState.Mutate(state =>
        {
            state.Running.HealthStatus = health;
            return true;
        });

    /// <summary>
    /// The emulator module with the VM process behind its controller: a start runs it (Running, not yet
    /// connected, as the launch leaves it), a stop ends it; the stops asked for are kept.
    /// </summary>
    public class VmStandIn : DispatchProxy
    {
        private MutableProtoObservable<KiwiEmulatorState> _state = null!;
        private Scoped<IKiwiEmulatorController> _controller = null!;
        private List<StoppingReason> _stops = null!;

        internal static IKiwiEmulatorModule Of(MutableProtoObservable<KiwiEmulatorState> state, TestScope host,
            out List<StoppingReason> stops)
        {
            var module = Create<IKiwiEmulatorModule, VmStandIn>();
            var standIn = (VmStandIn)(object)module;
            standIn._state = state;
            standIn._stops = stops = new List<StoppingReason>();
            var controller = Create<IKiwiEmulatorController, VmStandIn>();
            ((VmStandIn)(object)controller)._state = state;
            ((VmStandIn)(object)controller)._stops = stops;
            standIn._controller = host.WhenActive().JustProvide(controller);
            return module;
        }

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            switch (targetMethod?.Name)
            {
                case "get_" + nameof(IKiwiEmulatorModule.Controller):
                    return _controller;
                case "get_" + nameof(IKiwiEmulatorModule.ObservableKiwiEmulatorState):
                    return _state.AsStateObservable;
                case "get_" + nameof(IKiwiEmulatorModule.RequestController):
                    return null;
                case nameof(IKiwiEmulatorController.StartAsync):
                    _state.Mutate(state =>
                    {
                        state.Running = new() { HealthStatus = HealthStatus.NotReady };
                        return true;
                    });
                    return Task.FromResult(new EmulatorStartResult { Success = new() });
                case nameof(IKiwiEmulatorController.StopAsync):
                    _stops.Add((StoppingReason)args![0]!);
                    _state.Mutate(state =>
                    {
                        state.Stopping = new() { StoppingReason = (StoppingReason)args[0]! };
                        return true;
                    });
                    _state.Mutate(state =>
                    {
                        state.NotRunning = new();
                        return true;
                    });
                    return Task.FromResult(true);
                case nameof(IKiwiEmulatorController.GetCurrentStoppingTask):
                    return Task.CompletedTask;
                default:
                    throw new NotSupportedException(targetMethod?.Name);
            }
        }
    }
}

using Google.Hpe.Service.Emulator;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Service.Tests.Support;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Emulator.API;
using Xunit;
using StoppingReason = Google.Hpe.Service.KiwiEmulator.Stopping.Types.StoppingReason;

namespace Google.Hpe.Service.Tests.Emulator;

/// <summary>
/// The job "stop an unhealthy VM": the container's emulator module runs the emulator VM stand-in, which hangs; the
/// program's own health monitoring finds it out and stops it.
/// </summary>
[Collection(EmulatorVmStandIn.Name)]
public class EmulatorStartStopTests
{
    private static readonly TimeSpan _timeout = EmulatorVmStandIn.Timeout;

    [Fact]
    public async Task AVmThatStopsAnsweringItsHealthRequestsIsStoppedAsUnhealthy_AndTheNextStartRunsAnotherVm()
    {
        await using var provider = EmulatorVmStandIn.Create(HungVm.RunTimersFast);
        var module = provider.GetService<IEmulatorModule>();
        var controller = await RunningProgram.ActiveAsync(module.Controller);
        Assert.True(await controller.StartEmulatorAsync(show: false).WaitAsync(_timeout));
        await module.ObservableEmulatorState.WaitUntil(s => s.IsRunningHealthy(), CancellationToken.None).WaitAsync(_timeout);
        var readyScope = controller.GetEmulatorReadyScope();
        await readyScope.WaitForActivationAsync().WaitAsync(_timeout);
        var hung = EmulatorVmStandIn.LaunchedProcessId(provider);

        HungVm.Hang(provider);

        await readyScope.WaitForInvalidationAsync().WaitAsync(_timeout);
        var reason = Assert.IsType<EmulatorStoppingReason>(readyScope.FindInvalidationReason());
        // Whichever of its two health reports (the VM's, the guest's Play client service's) missed the limit first.
        Assert.Equal(StoppingReason.HealthFailure, reason.KiwiStoppingReason);
        Assert.Contains(reason.KiwiUnhealthyStatus, new[] { HealthStatus.VmUnhealthy, HealthStatus.PlayClientServiceHealthCheckFail });

        // The next start waits for the hung VM's stop and runs a new one.
        Assert.True(await controller.StartEmulatorAsync(show: false).WaitAsync(_timeout));
        await controller.WaitUntilEmulatorReadyScopeAvailableAsync(CancellationToken.None).WaitAsync(_timeout);
        Assert.NotSame(readyScope, controller.GetEmulatorReadyScope());
        Assert.NotEqual(hung, EmulatorVmStandIn.LaunchedProcessId(provider));
    }
}

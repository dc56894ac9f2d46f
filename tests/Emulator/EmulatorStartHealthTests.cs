using Google.Hpe.Service.Emulator;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Service.V1;
using Google.Play.Games.Service.Phenotype;
using Xunit;
using LaunchResult = Google.Hpe.Service.KiwiEmulator.EmulatorSessionInfo.Types.EmulatorLaunchResult;

namespace Google.Hpe.Service.Tests.Emulator;

/// <summary>
/// The start-health questions the emulator state logger and the app library's records ask of the emulator state.
/// </summary>
public class EmulatorStartHealthTests
{
    [Fact]
    public void AnUnhealthyStartIsARunThatFailedItsHealthBeforeBootCompleted()
    {
        static EmulatorState Running(HealthStatus health, int bootProgress) =>
            new() { Running = new() { HealthStatus = health }, BootProgress = bootProgress };

        Assert.True(Running(HealthStatus.VmUnhealthy, 40).IsInUnhealthyStartState());
        Assert.True(Running(HealthStatus.Unrecognized, 99).IsInUnhealthyStartState());
        // Not yet reporting, or healthy, is no failure.
        Assert.False(Running(HealthStatus.NotReady, 40).IsInUnhealthyStartState());
        Assert.False(Running(HealthStatus.Healthy, 40).IsInUnhealthyStartState());
        // Once booted, a failure is an unhealthy run, not an unhealthy start.
        Assert.False(Running(HealthStatus.VmUnhealthy, 100).IsInUnhealthyStartState());
        Assert.False(new EmulatorState { Starting = new() }.IsInUnhealthyStartState());
    }

    [Fact]
    public void CouldNotStartIsAStopAfterABadLaunch()
    {
        static EmulatorState Stopping(LaunchResult? result) =>
            new() { Stopping = new() { SessionInfo = result is { } r ? new() { Result = r } : null } };

        Assert.True(Stopping(LaunchResult.BadLaunch).CouldNotStart());
        Assert.False(Stopping(LaunchResult.AbnormalExit).CouldNotStart());
        Assert.False(Stopping(LaunchResult.Success).CouldNotStart());
        Assert.False(Stopping(null).CouldNotStart());
        Assert.False(new EmulatorState { Starting = new() { SessionInfo = new() { Result = LaunchResult.BadLaunch } } }
            .CouldNotStart());
    }
}

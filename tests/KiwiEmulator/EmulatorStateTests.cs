using Google.Hpe.Service.Emulator;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Service.V1;
using Xunit;

namespace Google.Hpe.Service.Tests.KiwiEmulator;

public class EmulatorStateTests
{
    [Fact]
    public void EachEmulatorProcessStateAnswersOnlyItsOwnQuestion()
    {
        var starting = new KiwiEmulatorState { Starting = new() };
        var notReady = new KiwiEmulatorState { Running = new() { HealthStatus = HealthStatus.NotReady } };
        var healthy = new KiwiEmulatorState { Running = new() { HealthStatus = HealthStatus.Healthy } };
        var unhealthy = new KiwiEmulatorState { Running = new() { HealthStatus = HealthStatus.VmUnhealthy } };
        var stopping = new KiwiEmulatorState { Stopping = new() };
        var notRunning = new KiwiEmulatorState { NotRunning = new() };

        Assert.Equal(
            new[] { "S", "R", "RH", "R", "X", "N" },
            new[] { starting, notReady, healthy, unhealthy, stopping, notRunning }.Select(Describe));
        // A state with no status set is none of them.
        Assert.Equal("", Describe(new KiwiEmulatorState()));

        static string Describe(KiwiEmulatorState s) =>
            (s.IsStarting() ? "S" : "") + (s.IsRunning() ? "R" : "") + (s.IsRunningHealthy() ? "H" : "")
            + (s.IsStopping() ? "X" : "") + (s.IsNotRunning() ? "N" : "");
    }

    [Fact]
    public void TheServiceWideEmulatorStateAnswersTheSameWay()
    {
        var states = new[]
        {
            new EmulatorState { Starting = new() },
            new EmulatorState { Running = new() { HealthStatus = HealthStatus.NotReady } },
            new EmulatorState { Running = new() { HealthStatus = HealthStatus.Healthy } },
            new EmulatorState { Stopping = new() },
            new EmulatorState { NotRunning = new() },
            new EmulatorState { NoEmulatorInstanceInUse = new() },
        };

        Assert.Equal(
            new[] { "S", "R", "RH", "X", "N", "" },
            states.Select(s => (s.IsStarting() ? "S" : "") + (s.IsRunning() ? "R" : "")
                + (s.IsRunningHealthy() ? "H" : "") + (s.IsStopping() ? "X" : "") + (s.IsNotRunning() ? "N" : "")));
    }

    [Fact]
    public void TheVmWindowIsReadyOnceItsHandleIsReported()
    {
        Assert.False(new KiwiVmState().IsWindowReady());
        Assert.False(new KiwiVmState { WindowState = new WindowState { Visibility = WindowState.Types.Visibility.Visible } }.IsWindowReady());
        Assert.True(new KiwiVmState { WindowState = new WindowState { Hwnd = 0x1234 } }.IsWindowReady());
    }

    [Fact]
    public void TheSystemAndroidUserIsUserZero()
    {
        var state = new EmulatorState();
        Assert.Null(state.SystemAndroidUserState());

        var systemUser = new AndroidUserState();
        state.AndroidUserStates.Add(10, new AndroidUserState());
        Assert.Null(state.SystemAndroidUserState());
        state.AndroidUserStates.Add(0, systemUser);
        Assert.Same(systemUser, state.SystemAndroidUserState());
    }
}

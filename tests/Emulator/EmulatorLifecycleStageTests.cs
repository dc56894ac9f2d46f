using Google.Hpe.Scoping;
using Google.Hpe.Scoping.Tests;
using Google.Hpe.Service.Emulator;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Service.Runtime;
using Google.Hpe.Service.Tests.Service;
using Google.Hpe.Service.Tests.Support;
using Xunit;
using static Google.Hpe.Service.Tests.AppSession.AppSessionTests;
using Stage = Google.Hpe.Service.Runtime.RuntimeModuleState.Types.LifecycleStage;
using StoppingReason = Google.Hpe.Service.KiwiEmulator.Stopping.Types.StoppingReason;

namespace Google.Hpe.Service.Tests.Emulator;

/// <summary>
/// The stages the lifecycle evaluators produce reach the emulator's stage handler, as the container's factory makes
/// it, under the names it handles them by.
/// </summary>
[Collection(ProgramStages.Name)]
public class EmulatorLifecycleStageTests
{
    private static readonly TimeSpan _timeout = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task TheEvaluatorsStagesStartStopAndShrinkTheEmulator()
    {
        await using var provider = BssServiceProviderTests.Create();
        await ProgramStages.ActivateAllAsync();
        var root = TestScope.CreateActive();
        var emulator = Stand.Of<IKiwiEmulatorController>();
        var module = Stand.Of<IKiwiEmulatorModule>(("get_Controller", _ => root.WhenActive().JustProvide(emulator)));
        var starts = 0;
        var stops = new List<StoppingReason>();
        var handler = root.Host(provider.GetService<EmulatorLifecycleStageHandler.Factory>().Create(module,
            () => Task.FromResult(++starts), reason =>
            {
                stops.Add(reason);
                return Task.CompletedTask;
            }));
        var notRunning = new EmulatorState { NotRunning = new() };

        // The user is active: the emulator starts in the background.
        await handler.HandleLifecycleStageAsync(Stage.UserActive, notRunning, true).WaitAsync(_timeout);
        Assert.Equal(1, starts);
        // In use: the guest leaves any minimum memory mode for Active mode; deep idle: it enters it.
        await handler.HandleLifecycleStageAsync(Stage.EmulatorInUse, notRunning, true).WaitAsync(_timeout);
        await handler.HandleLifecycleStageAsync(Stage.DeepIdle, notRunning, true).WaitAsync(_timeout);
        Assert.Equal(new[] { "ExitMinimumMemoryModeAsync", "ExitMinimumMemoryModeAsync", "EnterMinimumMemoryModeAsync" },
            Stand.CallsOf(emulator));
        // Disabled: it is stopped.
        await handler.HandleLifecycleStageAsync(Stage.Disabled, notRunning, true).WaitAsync(_timeout);
        Assert.Equal(new[] { StoppingReason.DowngradeService }, stops);
        root.Invalidate();
    }
}

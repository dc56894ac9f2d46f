using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Xunit;

namespace Google.Hpe.Scoping.Tests;

/// <summary>
/// The program stages are process-wide singletons, so they are exercised by this one test only.
/// </summary>
public class ProgramStagesTests
{
    [Fact]
    public async Task StagesActivateInOrder_AndModulesWaitForTheirStage()
    {
        var controller = new ProgramStagesController();
        Assert.True(controller.IsTopLevelScopeActive);

        var module = new EmulatorCompatibleModule();
        var moduleCall = module.WhenActive().BlockingReturn(() => "done");

        Assert.Throws<InvalidOperationException>(() => controller.Activate<Runnable>());
        controller.Activate<GooglePlayGames>();
        Assert.Throws<InvalidOperationException>(() => controller.Activate<Visible>());
        controller.Activate<Runnable>();
        Assert.Throws<InvalidOperationException>(() => controller.Activate<EmulatorCompatible>());
        controller.Activate<Visible>();

        Assert.True(Runnable.Instance.IsActive);
        Assert.True(Visible.Instance.IsActive);
        Assert.False(EmulatorCompatible.Instance.IsActive);
        await Task.Delay(50);
        Assert.False(moduleCall.IsCompleted);

        controller.Activate<EmulatorCompatible>();
        Assert.Equal("done", await moduleCall.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    private sealed class EmulatorCompatibleModule : Module<EmulatorCompatible>
    {
    }
}

using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Xunit;

namespace Google.Hpe.Service.Tests.Support;

/// <summary>
/// The program's stages are process-wide singletons: they are activated once, by the first test that needs them,
/// checking on the way that they activate in order and that a module waits for its stage; every test that needs
/// them active waits for that. The tests of the collection <see cref="Name"/> run one at a time.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class ProgramStages
{
    public const string Name = "program stages";

    private static readonly Lazy<Task> _activated = new(ActivateInOrderAsync);

    /// <summary>Completes once every stage is active; fails if they did not activate in order.</summary>
    public static Task ActivateAllAsync() => _activated.Value;

    private static async Task ActivateInOrderAsync()
    {
        var controller = new ProgramStagesController();
        Assert.True(controller.IsTopLevelScopeActive);

        var module = new EmulatorCompatibleModule();
        var moduleCall = module.WhenActive().BlockingReturn(() => "done");

        Assert.Throws<InvalidOperationException>(() => controller.Activate<Runnable>());
        Edition.Activate(controller);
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
        Assert.Equal("done", await moduleCall.WaitAsync(TimeSpan.FromSeconds(60)));
    }

    private sealed class EmulatorCompatibleModule : Module<EmulatorCompatible>
    {
    }
}

using Google.Hpe.Scoping;
using Google.Hpe.Scoping.Multimoduling;
using Xunit;

namespace Google.Hpe.Scoping.Tests.Multimoduling;

public class ModuleWithControllerTests
{
    private static readonly TimeSpan _timeout = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task CallThroughModuleInterface_WaitsForTheController_AndThrowsOnceItIsInvalidated()
    {
        var root = TestScope.CreateActive();
        var module = new TestModule(root.CreateScopedEntitySource<string>());

        var result = module.WhenActive().BlockingReturn(controller => controller + "!");
        Assert.False(result.IsCompleted);
        module.Controller.TryProvide("controller");
        Assert.Equal("controller!", await result.WaitAsync(_timeout));

        module.Controller.Invalidate();
        await Assert.ThrowsAsync<ScopeInvalidatedException>(
            () => module.WhenActive().BlockingReturn(controller => controller).WaitAsync(_timeout));
        Assert.True(root.IsActive);
    }

    private sealed class TestModule : IModuleWithController<string>
    {
        public TestModule(ScopedEntitySource<string> controller)
        {
            Controller = controller;
        }

        public ScopedEntitySource<string> Controller { get; }

        public Scoped<string> GetController() => Controller;
    }
}

using Google.Hpe.Scoping;
using Xunit;

namespace Google.Hpe.Scoping.Tests;

/// <summary>
/// How a scope hands out its controller: as the interface only, in a scoped value its host can end early.
/// </summary>
public class ScopedControllerTests
{
    private static readonly TimeSpan _timeout = TimeSpan.FromSeconds(10);

    public interface ICounter
    {
        int Count { get; }

        int Add(int amount);
    }

    private sealed class CounterScope : Scope, ICounter
    {
        public CounterScope()
            : base("counter")
        {
        }

        public int Count { get; private set; }

        public int Add(int amount) => amount < 0 ? throw new ArgumentOutOfRangeException(nameof(amount)) : Count += amount;
    }

    private sealed class Reason : IScopeInvalidationReason
    {
    }

    [Fact]
    public void TheAbstractionForwardsToTheControllerButIsNotTheScope()
    {
        var scope = new CounterScope();
        var counter = ControllerAbstractions.Of<ICounter>(scope);

        Assert.Equal(3, counter.Add(3));
        Assert.Equal(3, scope.Count);
        Assert.Equal(3, counter.Count);
        // The controller's own exception comes through as it is.
        Assert.Throws<ArgumentOutOfRangeException>(() => counter.Add(-1));
        Assert.IsNotAssignableFrom<IScope>(counter);
    }

    [Fact]
    public async Task AProvidedControllerIsItsOwnAdoptedHandle_EndedAloneWithItsReason()
    {
        var root = TestScope.CreateActive();
        IAdopted<Scoped<ICounter>> adopted = root.WhenActive().JustProvide<ICounter>(new CounterScope());

        Assert.Equal(1, await root.WhenActive(adopted.Scope).BlockingReturn(c => c.Add(1)).WaitAsync(_timeout));

        var reason = new Reason();
        adopted.Invalidate(reason);

        await adopted.Scope.WaitForInvalidationAsync().WaitAsync(_timeout);
        Assert.Same(reason, adopted.Scope.FindInvalidationReason());
        Assert.True(root.IsActive);
        await Assert.ThrowsAsync<ScopeInvalidatedException>(
            () => root.WhenActive(adopted.Scope).BlockingReturn(c => c.Add(1)).WaitAsync(_timeout));
    }
}

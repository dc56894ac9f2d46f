using Google.Hpe.Scoping;
using Xunit;

namespace Google.Hpe.Scoping.Tests;

public class ScopeTests
{
    private static readonly TimeSpan _timeout = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task WhenActiveCall_WaitsForActivation_AndThrowsOnceInvalidated()
    {
        var root = new TestScope("root");
        var source = root.CreateScopedEntitySource<string>();
        var ran = false;

        var call = root.WhenActive().AsyncCall(_ =>
        {
            ran = true;
            return Task.CompletedTask;
        });
        var result = root.WhenActive(source).AsyncReturn((value, _) => Task.FromResult(value + "!"));

        Assert.False(ran);
        root.Start();
        await AwaitAsync(call).WaitAsync(_timeout);
        Assert.True(ran);

        // The value is handed over only once its scope is active.
        Assert.False(result.IsCompleted);
        source.TryProvide("value");
        Assert.Equal("value!", await result.WaitAsync(_timeout));

        // A running call is cancelled when its scope goes, and awaiting it throws.
        var started = new TaskCompletionSource();
        var running = root.WhenActive(source).AsyncCall(async (_, cancellationToken) =>
        {
            started.SetResult();
            await Task.Delay(Timeout.Infinite, cancellationToken);
        });
        await started.Task.WaitAsync(_timeout);
        source.Invalidate();
        await Assert.ThrowsAsync<ScopeInvalidatedException>(() => AwaitAsync(running).WaitAsync(_timeout));
        Assert.True(running.IsInvalidated);

        root.Invalidate();
        await Assert.ThrowsAsync<ScopeInvalidatedException>(
            () => root.WhenActive().BlockingReturn(() => 1).WaitAsync(_timeout));
    }

    [Fact]
    public async Task InvalidatingAGuardian_InvalidatesItsWardAndTheWardsAdoptedChildren()
    {
        var root = TestScope.CreateActive();
        var guardian = root.CreateScopedEntitySource<string>();
        var ward = root.Adopt(new WardScope(guardian)).Scope;
        var child = ward.Adopt(new TestScope("child")).Scope;

        // The ward activates only once its guardian is active, and gets its value.
        Assert.True(ward.IsPending);
        guardian.TryProvide("guardian value");
        await child.WaitForActivationAsync().WaitAsync(_timeout);
        Assert.Equal("guardian value", ward.GuardianValue);

        guardian.Invalidate(new TestReason());

        Assert.True(ward.IsInvalidated);
        Assert.True(child.IsInvalidated);
        Assert.True(root.IsActive);
        Assert.IsType<TestReason>(child.FindInvalidationReason());
        Assert.True(ward.InvalidationToken.IsCancellationRequested);
        await child.WaitForInvalidationAsync().WaitAsync(_timeout);
        await Assert.ThrowsAsync<ScopeInvalidatedException>(() => ward.WaitForActivationAsync());
    }

    [Fact]
    public async Task Repeatedly_HandsOutANewScopeAfterThePreviousOneIsInvalidated()
    {
        var root = TestScope.CreateActive();
        var previousScopes = new List<IScope>();
        var supplier = root.Repeatedly(previous =>
            {
                previousScopes.Add(previous);
                return root.WhenActive().JustProvide(previousScopes.Count);
            })
            .Greedily();

        await supplier.WaitUntilAvailableAsync(CancellationToken.None).WaitAsync(_timeout);
        var first = supplier.GetCurrentScope();
        Assert.Equal(1, await root.WhenActive(first).BlockingReturn(value => value));
        Assert.Same(first, supplier.GetCurrentScope());

        first.Invalidate(new TestReason());

        var second = supplier.GetCurrentScope();
        Assert.NotSame(first, second);
        await supplier.WaitUntilAvailableAsync(CancellationToken.None).WaitAsync(_timeout);
        Assert.Equal(2, await root.WhenActive(second).BlockingReturn(value => value));
        Assert.Same(first, previousScopes[1]);
        Assert.IsType<TestReason>(previousScopes[1].FindInvalidationReason());

        // Once the host goes, no new scope is built.
        root.Invalidate();
        Assert.True(supplier.GetCurrentScope().IsInvalidated);
        await Assert.ThrowsAsync<ScopeInvalidatedException>(
            () => supplier.WaitUntilAvailableAsync(CancellationToken.None).WaitAsync(_timeout));
    }

    [Fact]
    public async Task Repeatedly_StartsEachScopesGateAsTheScopeIsCreated_AndBuildsItOnceTheGatePasses()
    {
        // The host is not yet active: a greedy supplier's first gate runs as it is made, not on activation.
        var root = new TestScope("root");
        var gates = new List<TaskCompletionSource>();
        var supplier = root.Repeatedly(_ => root.WhenActive().JustProvide(gates.Count))
            .EachAvailableAfter(_ =>
            {
                gates.Add(new TaskCompletionSource());
                return gates[^1].Task;
            })
            .Greedily();
        Assert.Single(gates);

        root.Start();
        var available = supplier.WaitUntilAvailableAsync(CancellationToken.None);
        await Task.Delay(50);
        Assert.False(available.IsCompleted);
        gates[0].SetResult();
        await available.WaitAsync(_timeout);

        supplier.InvalidateCurrentScope();
        Assert.Equal(2, gates.Count);
        root.Invalidate();
    }

    private static async Task AwaitAsync(BuiltScope scope) => await scope;

    private sealed class TestReason : IScopeInvalidationReason
    {
    }

    private sealed class WardScope : Scope
    {
        private readonly Scoped<string> _guardian;

        public WardScope(Scoped<string> guardian)
            : base("ward")
        {
            _guardian = guardian;
        }

        public string? GuardianValue { get; private set; }

        protected override async Task OnActivatingAsync()
        {
            GuardianValue = await AddGuardiansAsync(_guardian);
        }
    }
}

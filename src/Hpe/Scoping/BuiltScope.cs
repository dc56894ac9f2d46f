using System.Runtime.CompilerServices;

namespace Google.Hpe.Scoping;

/// <summary>
/// The scope of one call made through a host's <c>WhenActive(...)</c> (<c>AsyncCall</c>, <c>BlockingCall</c>):
/// the call runs once the host and the scopes it waits for are active, with a token cancelled when any of them is
/// invalidated, and the scope is invalidated when the call returns. Awaiting it waits for the call; it throws
/// <see cref="ScopeInvalidatedException"/> if the scope was invalidated before the call completed, or what the
/// call threw.
/// </summary>
public sealed class BuiltScope : Scope
{
    private readonly ScopePlan? _plan;
    private readonly Func<object?[], CancellationToken, Task>? _call;
    private readonly TaskCompletionSource _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private object?[] _values = Array.Empty<object?>();

    private BuiltScope(string name, ScopePlan? plan, Func<object?[], CancellationToken, Task>? call)
        : base(name)
    {
        _plan = plan;
        _call = call;
    }

    /// <summary>Lets <c>await</c> wait for the call.</summary>
    public TaskAwaiter GetAwaiter() => _completion.Task.GetAwaiter();

    /// <summary>Invalidates this scope, ending the call, when <paramref name="cancellationToken"/> is cancelled.</summary>
    /// <returns>This scope.</returns>
    public BuiltScope WithCancellation(CancellationToken cancellationToken)
    {
        if (cancellationToken.CanBeCanceled)
        {
            var registration = cancellationToken.Register(static scope => ((Scope)scope!).Invalidate(), this);
            _ = WaitForInvalidationAsync().ContinueWith(
                _ => registration.Dispose(), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
                System.Threading.Tasks.TaskScheduler.Default);
        }

        return this;
    }

    internal static BuiltScope Create(ScopePlan plan, Func<object?[], CancellationToken, Task> call)
    {
        var scope = new BuiltScope(plan.ScopeName, plan, call);
        plan.Attach(scope);
        return scope;
    }

    internal static BuiltScope CreateInvalidated()
    {
        var scope = new BuiltScope("Invalidated", null, null);
        scope.Invalidate();
        return scope;
    }

    /// <inheritdoc />
    protected override async Task OnActivatingAsync()
    {
        if (_plan != null)
        {
            _values = await _plan.RunAsync(this);
        }
    }

    /// <inheritdoc />
    protected override async Task OnActiveAsync()
    {
        if (_call == null)
        {
            return;
        }

        try
        {
            await _call(_values, InvalidationToken);
        }
        catch (Exception e) when (!IsInvalidated)
        {
            if (_completion.TrySetException(e))
            {
                _ = _completion.Task.Exception;
            }

            throw;
        }

        _completion.TrySetResult();
        Invalidate(ScopeCompletedReason.Instance);
    }

    private protected override void OnInvalidationStarted()
    {
        if (_completion.TrySetException(new ScopeInvalidatedException(this)))
        {
            _ = _completion.Task.Exception;
        }
    }
}

namespace Google.Hpe.Scoping;

/// <summary>
/// A scope made by <see cref="IScopeGenerator.GenerateAndDeactivateAsync"/>; the action run in it can wait for its
/// end.
/// </summary>
public sealed class GeneratedScope : Scope
{
    private readonly TaskCompletionSource _invalidated = new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal GeneratedScope(string name)
        : base(name)
    {
        InvalidationToken.Register(static source => ((TaskCompletionSource)source!).TrySetResult(), _invalidated);
    }

    /// <summary>Completes as soon as this scope is invalidated.</summary>
    public Task WaitUntilInvalidatedAsync() => _invalidated.Task;
}

namespace Google.Hpe.Scoping;

/// <summary>
/// A <see cref="Scoped{T}"/> whose value is provided later with <see cref="TryProvide"/>: it stays pending until
/// then, and is active from then on while its host is. Made by <see cref="ScopeHostBase.CreateScopedEntitySource{T}"/>.
/// </summary>
/// <typeparam name="T">Type of the value.</typeparam>
public sealed class ScopedEntitySource<T> : Scoped<T>
{
    private readonly TaskCompletionSource<T> _provided = new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal ScopedEntitySource(string name)
        : base(name)
    {
    }

    /// <summary>
    /// Provides the value; the source becomes active once its host is. Only the first value is taken.
    /// </summary>
    /// <returns>Whether the value was taken: false if one was already provided or the source is invalidated.</returns>
    public bool TryProvide(T value) => !IsInvalidated && _provided.TrySetResult(value);

    /// <inheritdoc />
    protected override async Task OnActivatingAsync()
    {
        SetValue(await _provided.Task.WaitAsync(InvalidationToken));
    }
}

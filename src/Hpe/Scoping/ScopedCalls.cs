namespace Google.Hpe.Scoping;

/// <summary>
/// Helpers shared by the <c>WhenActive</c> builders.
/// </summary>
internal static class ScopedCalls
{
    /// <summary>
    /// Runs <paramref name="call"/> in a scope built from <paramref name="plan"/> and returns its result; throws
    /// <see cref="ScopeInvalidatedException"/> if the scope is invalidated before the call completes.
    /// </summary>
    public static async Task<TResult> ReturnAsync<TResult>(
        ScopePlan plan, Func<object?[], CancellationToken, Task<TResult>> call)
    {
        TResult result = default!;
        await BuiltScope.Create(plan, async (values, cancellationToken) =>
        {
            result = await call(values, cancellationToken);
        });
        return result;
    }
}

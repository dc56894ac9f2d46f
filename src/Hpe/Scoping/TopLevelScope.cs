using Google.Hpe.Scoping.ScopeHost;

namespace Google.Hpe.Scoping;

/// <summary>
/// The root of all scopes, active from the moment a <see cref="ProgramStagesController"/> is created until
/// <see cref="DestructAsync"/>: every program stage, module and scope-hosted object lives within it.
/// </summary>
public sealed class TopLevelScope : ProgramStageScope<TopLevelScope>
{
    /// <summary>
    /// Invalidates the top-level scope, and with it every stage, module and scope, with <paramref name="reason"/>.
    /// </summary>
    /// <returns>A task completing once all of them have completed their invalidation.</returns>
    public static Task DestructAsync(IScopeInvalidationReason reason)
    {
        Instance.Invalidate(reason);
        return Instance.WaitForInvalidationAsync();
    }

    private protected override IScope? FindRequiredStage() => null;
}

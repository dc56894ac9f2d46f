namespace Google.Hpe.Scoping.ScopeHost;

/// <summary>
/// The scope of one stage (or variant) of the program's life, a singleton: it is activated by
/// <see cref="ProgramStagesController.Activate{TStage}"/> once the stage it needs is active, stays active, and is
/// invalidated with everything else by <see cref="TopLevelScope.DestructAsync"/>.
/// </summary>
/// <typeparam name="TSelf">The stage type itself.</typeparam>
public abstract class ProgramStageScope<TSelf> : Scope
    where TSelf : ProgramStageScope<TSelf>, new()
{
    private static readonly TSelf _instance = new();

    /// <summary>Creates the stage scope; use <see cref="Instance"/>.</summary>
    protected ProgramStageScope()
        : base(typeof(TSelf).Name)
    {
    }

    /// <summary>The one scope of this stage.</summary>
    public static TSelf Instance => _instance;

    /// <summary>Activates the stage; throws if the stage it needs is not active.</summary>
    internal void ActivateStage()
    {
        if (!IsPending)
        {
            if (IsInvalidated)
            {
                throw new ScopeInvalidatedException(this);
            }

            return;
        }

        var requiredStage = FindRequiredStage();
        if (requiredStage != null)
        {
            if (!requiredStage.IsActive)
            {
                throw new InvalidOperationException($"{Name} can't be activated before {requiredStage.Name}");
            }

            AddDependency(requiredStage);
        }

        Start();
    }

    /// <summary>The stage that must be active before this one; null for the top-level scope.</summary>
    private protected abstract IScope? FindRequiredStage();
}

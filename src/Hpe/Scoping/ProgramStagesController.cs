using Google.Hpe.Scoping.ScopeHost;

namespace Google.Hpe.Scoping;

/// <summary>
/// Moves the program through its stages: creating it activates the <see cref="TopLevelScope"/>; then one
/// variant (<see cref="BssStages.GooglePlayGames"/> or <see cref="BssStages.DevEmulator"/>), then
/// <see cref="BssStages.Runnable"/>, <see cref="BssStages.Visible"/> and <see cref="BssStages.EmulatorCompatible"/>
/// are activated in that order. No stage is deactivated; <see cref="TopLevelScope.DestructAsync"/> ends them all.
/// </summary>
public sealed class ProgramStagesController
{
    /// <summary>Creates the controller and activates the top-level scope.</summary>
    public ProgramStagesController()
    {
        if (TopLevelScope.Instance.IsPending)
        {
            TopLevelScope.Instance.ActivateStage();
        }
    }

    /// <summary>Whether the top-level scope is still active, that is, the program is not shutting down.</summary>
    public bool IsTopLevelScopeActive => TopLevelScope.Instance.IsActive;

    /// <summary>
    /// Activates the stage <typeparamref name="TStage"/>; does nothing if it is active already.
    /// </summary>
    /// <exception cref="InvalidOperationException">The stage it needs is not active.</exception>
    /// <exception cref="ScopeInvalidatedException">The program is shutting down.</exception>
    public void Activate<TStage>()
        where TStage : ProgramStageScope<TStage>, new()
    {
        ProgramStageScope<TStage>.Instance.ActivateStage();
    }
}

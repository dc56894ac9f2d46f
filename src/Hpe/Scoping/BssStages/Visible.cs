using Google.Hpe.Scoping.ScopeHost;

namespace Google.Hpe.Scoping.BssStages;

/// <summary>
/// The program shows itself to the user; needs <see cref="Runnable"/>.
/// </summary>
public sealed class Visible : ProgramStageScope<Visible>
{
    private protected override IScope? FindRequiredStage() => Runnable.Instance;
}

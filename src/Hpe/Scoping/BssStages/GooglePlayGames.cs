using Google.Hpe.Scoping.ScopeHost;

namespace Google.Hpe.Scoping.BssStages;

/// <summary>
/// The production variant of the program; needs the <see cref="TopLevelScope"/>. Exactly one variant is active.
/// </summary>
public sealed class GooglePlayGames : ProgramStageScope<GooglePlayGames>
{
    private protected override IScope? FindRequiredStage() => TopLevelScope.Instance;
}

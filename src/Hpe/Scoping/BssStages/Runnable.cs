using Google.Hpe.Scoping.ScopeHost;

namespace Google.Hpe.Scoping.BssStages;

/// <summary>
/// The program runs (in the background); needs the active variant (<see cref="GooglePlayGames"/> or
/// <see cref="DevEmulator"/>).
/// </summary>
public sealed class Runnable : ProgramStageScope<Runnable>
{
    private protected override IScope? FindRequiredStage() =>
        DevEmulator.Instance.IsActive ? DevEmulator.Instance : GooglePlayGames.Instance;
}

using Google.Hpe.Scoping.ScopeHost;

namespace Google.Hpe.Scoping.BssStages;

/// <summary>
/// The developer emulator variant of the program; needs the <see cref="TopLevelScope"/>. Exactly one variant is
/// active.
/// </summary>
public sealed class DevEmulator : ProgramStageScope<DevEmulator>
{
    private protected override IScope? FindRequiredStage() => TopLevelScope.Instance;
}

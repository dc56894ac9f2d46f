using Google.Hpe.Scoping.ScopeHost;

namespace Google.Hpe.Scoping.BssStages;

/// <summary>
/// The machine can run the emulator; needs <see cref="Visible"/>.
/// </summary>
public sealed class EmulatorCompatible : ProgramStageScope<EmulatorCompatible>
{
    private protected override IScope? FindRequiredStage() => Visible.Instance;
}

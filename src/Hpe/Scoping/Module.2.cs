using Google.Hpe.Scoping.ScopeHost;

namespace Google.Hpe.Scoping;

/// <summary>
/// A <see cref="Module{TStage}"/> that exists only in one variant of the program: its scope is active while
/// both the stage <typeparamref name="TStage"/> and the variant <typeparamref name="TVariant"/> are.
/// </summary>
/// <typeparam name="TStage">The program stage the module lives in.</typeparam>
/// <typeparam name="TVariant">The program variant (see <see cref="BssStages.GooglePlayGames"/>).</typeparam>
public abstract class Module<TStage, TVariant> : Module<TStage>, IModule<TStage, TVariant>
    where TStage : ProgramStageScope<TStage>, new()
    where TVariant : ProgramStageScope<TVariant>, new()
{
    /// <summary>Creates the module.</summary>
    /// <param name="name">The module's name; the type name when null.</param>
    /// <param name="scopingName">The name of the module's scope; <paramref name="name"/> when null.</param>
    protected Module(string? name = null, string? scopingName = null)
        : base(name, scopingName, ProgramStageScope<TVariant>.Instance)
    {
    }
}

using Google.Hpe.Scoping;
using Google.Hpe.Scoping.ScopeHost;
using Google.Play.Games.Logging;

namespace Google.Play.Games.DIUtils;

/// <summary>
/// Helpers for resolving modules that may not be available yet (their program stage not reached)
/// or any more (the program shutting down).
/// </summary>
public static class Modules
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    /// <summary>
    /// Resolves the module, or returns false when the provider can't provide it now: it fails to
    /// build it (<see cref="InvalidOperationException"/>) or has been disposed.
    /// </summary>
    public static bool TryResolve<TModule>(IResolvable<TModule> resolvable, out TModule module)
    {
        ArgumentNullException.ThrowIfNull(resolvable);
        try
        {
            module = resolvable.Resolve();
            return module != null;
        }
        catch (Exception e) when (e is InvalidOperationException or ObjectDisposedException)
        {
            _log.Info($"{Namer.Name<TModule>()} is not available: {e}");
            module = default!;
            return false;
        }
    }

    /// <summary>
    /// Resolves a module of program stage <typeparamref name="TStage"/>, or returns false while that
    /// stage is not active (not reached yet, or torn down). <paramref name="moduleOfStage"/> is the
    /// same module seen as a module of its stage, which names the stage.
    /// </summary>
    public static bool TryResolve<TModule, TStage>(
        IResolvable<TModule> resolvable, IResolvable<IModule<TStage>> moduleOfStage, out TModule module)
        where TStage : ProgramStageScope<TStage>, new()
    {
        ArgumentNullException.ThrowIfNull(moduleOfStage);
        if (!ProgramStageScope<TStage>.Instance.IsActive)
        {
            _log.Info($"{Namer.Name<TModule>()} is not available: {Namer.Name<TStage>()} is not active.");
            module = default!;
            return false;
        }

        return TryResolve(resolvable, out module);
    }
}

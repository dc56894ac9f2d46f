using Google.Hpe.Service.Launch;
using Google.Hpe.Scoping.BssStages;

namespace Google.Hpe.Service.Security.DroidGuard;

/// <summary>
/// The DroidGuard module.
/// </summary>
public interface IDroidGuardModule : IEagerService<EmulatorCompatible>
{
    /// <summary>
    /// Starts listening for WnD connections.
    /// </summary>
    void StartListeningForConnections();
}

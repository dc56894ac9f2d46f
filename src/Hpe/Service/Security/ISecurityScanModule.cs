using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;

namespace Google.Hpe.Service.Security;

/// <summary>
/// Defines the interface for controlling the security scan module.
/// </summary>
public interface ISecurityScanModule : IModule<Visible>
{
    /// <summary>
    /// Handles lifecycle updates from Runtime. Must be called on a background thread.
    /// </summary>
    void HandleLifecycleStage(Service.Runtime.RuntimeModuleState.Types.LifecycleStage lifecycleStage);
}

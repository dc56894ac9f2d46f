using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;

namespace Google.Hpe.Service.Security;

/// <summary>
/// Defines the test interface for <see cref="ISecurityScanModule"/>.
/// </summary>
internal interface ISecurityScanModuleTestInterface : ISecurityScanModule
{
    /// <summary>
    /// Handles lifecycle updates from Runtime. Waits until processing is complete.
    /// Should not be used for testing threaded behavior, only single-threaded behavior.
    /// </summary>
    /// <param name="lifecycleStage">The current Runtime lifecycle stage.</param>
    /// <returns></returns>
    Task HandleLifecycleStageAsync(Service.Runtime.RuntimeModuleState.Types.LifecycleStage lifecycleStage);
}

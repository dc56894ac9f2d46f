using Google.Hpe.Scoping;
using System.Threading.Tasks;

namespace Google.Hpe.Service.PartnerTracking;

/// <summary>
/// Interface for testing <see cref="PartnerTrackingModule"/>.
/// </summary>
internal interface IPartnerTrackingModuleTestInterface : IPartnerTrackingModule
{
    /// <summary>
    /// Gets a task for the current RLZ ping operation.
    /// </summary>
    public Task PerformRlzPingForPendingEventsTask { get; }

    /// <summary>
    /// Wait until all state changes are processed.
    /// </summary>
    Task ProcessAllStateChangesAsync();

    /// <summary>
    /// Gets the scope of the current operation.
    /// </summary>
    Scope OperationScope { get; }
}

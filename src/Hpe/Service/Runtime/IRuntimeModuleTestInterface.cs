using System.Threading.Tasks;
using Google.Play.Games.Observables;

namespace Google.Hpe.Service.Runtime;

/// <summary>
/// Exposes additional test hooks for the service lifecycle timings module.
/// </summary>
internal interface IRuntimeModuleTestInterface : IRuntimeModule
{
    /// <summary>
    /// Gets the mutable observable containing the service's activity state.
    /// </summary>
    IMutableProtoObservableTestInterface<ServiceActivityState> ServiceActivityState { get; }

    /// <summary>
    /// Gets the current state of the service's activity.
    /// </summary>
    RuntimeActivityState GetCurrentRuntimeActivityState();

    /// <summary>
    /// Gets a task that sets the desired emulator lifecycle stage.
    /// Empty if there is no set state in progress.
    /// </summary>
    Task SetEmulatorLifecycleStageTask { get; }

    /// <summary>
    /// Gets a task that tries to force a phenotype refresh.
    /// Empty if there is no set state in progress.
    /// </summary>
    Task TryForcePhenotypeRefreshTask { get; }

    /// <summary>
    /// Waits for all state changes to complete.
    /// </summary>
    Task<bool> ProcessAllStateChangesAsync();
}

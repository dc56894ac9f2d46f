using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Scoping.Multimoduling;
using Google.Hpe.Service.Launch;
using Google.Play.Games.Observables;
using static Google.Hpe.Service.Runtime.RuntimeModuleState.Types;

namespace Google.Hpe.Service.Runtime;

/// <summary>
/// Defines a controller for the runtime module.
/// </summary>
public interface IRuntimeModuleController
{
    /// <summary>
    /// Pushes an on-demand download of phenotype flags
    /// </summary>
    public Task ForcePhenotypeRefreshAsync();
}

/// <summary>
/// Defines a Runtime Module.
/// </summary>
public interface IRuntimeModule : IModule<Visible>, IEagerService<Visible>, IModuleWithController<IRuntimeModuleController>
{
    /// <summary>
    /// Gets an observable containing the runtime module state.
    /// </summary>
    IStateObservable<RuntimeModuleState> ObservableRuntimeModuleState { get; }

    /// <summary>
    /// Gets the controller for the runtime.
    /// </summary>
    Scoped<IRuntimeModuleController> GetController();

    /// <summary>
    /// Begins monitoring the service lifecycle and will set the desired lifecycle stage to the runtime module.
    /// </summary>
    void StartMonitoring();
}

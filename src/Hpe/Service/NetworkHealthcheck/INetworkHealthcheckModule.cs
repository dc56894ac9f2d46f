using Google.Hpe.Scoping;
using Google.Hpe.Service.Runtime;
using static Google.Hpe.Service.Runtime.RuntimeModuleState.Types;

namespace Google.Hpe.Service.NetworkHealthcheck;

/// <summary>
/// Defines the interface for the network healthcheck module.
/// </summary>
public interface INetworkHealthcheckModule
{
    /// <summary>
    /// Returns the cached internet connectivity result.
    /// </summary>
    /// <returns>An <see cref="InternetConnectivityReport"/> containing the result.</returns>
    public InternetConnectivityReport GetCachedInternetConnectivityReport();

    /// <summary>
    /// Gets the NetworkHealthcheckModuleController interface in the relevant scope.
    /// </summary>
    public Scoped<IController> Controller { get; }

    /// <summary>
    /// Defines the interface for the network healthcheck module controller.
    /// </summary>
    public interface IController
    {
        /// <summary>
        /// Processes lifecycle stage updates from the runtime.
        /// </summary>
        /// <param name="lifecycleStage">The lifecycle stage to update to.</param>
        public void HandleLifecycleStage(LifecycleStage lifecycleStage);
    }
}

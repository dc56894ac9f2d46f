using Google.Hpe.Scoping;
using Google.Play.Games.Observables;
using System.Threading.Tasks;

namespace Google.Hpe.Service.Client
{
    /// <summary>
    /// Owns the client's lifecycle.
    /// </summary>
    public interface IClientModule
    {
        /// <summary>
        /// Gets the client controller associated with this client instance. THROWS if called
        /// prior to StartClientAsync being called and succeeding. OR if called alter ShutdownClientAsync has been called.
        /// </summary>
        /// <returns>The client controller.</returns>
        Scoped<IClientController> GetClientController();

        /// <summary>
        /// Gets the observable representing the client module's state.
        /// </summary>
        IStateObservable<ClientModuleState> ObservableClientModuleState { get; }

        /// <summary>
        /// Starts the client. This should be called after authentication is completed.
        /// Only calls after the first are no-ops.
        /// </summary>
        Task StartClientAsync(bool isUserRequested = true);

        /// <summary>
        /// Open a deeplink url on the client
        /// </summary>
        /// <param name="url"></param>
        Task OpenDeepLinkAsync(string url);

        /// <summary>
        /// Tells the client module that it should shut down the client. This module will still be alive and capable of launching another
        /// client subsequently.
        /// </summary>
        Task StopClientAsync();
    }
}

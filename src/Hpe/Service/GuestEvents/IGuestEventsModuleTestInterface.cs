using System.Threading.Tasks;
using Google.Hpe.Service.AppSession;

namespace Google.Hpe.Service.GuestEvents
{
    /// <summary>
    /// Exposes extra functionality for testing.
    /// </summary>
    public interface IGuestEventsModuleTestInterface : IGuestEventsModule
    {
        /// <summary>
        /// Retrieves the current app state.
        /// Note: This is different from the "legacy" UX app state maintained in this module.
        /// </summary>
        /// <returns>Current app session state.</returns>
        AppSessionState GetCurrentOrRecentAppState();

        /// <summary>
        /// Removes a cached app session state (for testing).
        /// </summary>
        void RemoveCachedAppSessionState();

        /// <summary>
        /// Wait for this module to initialize, i.e.- gets an app launcher. 
        /// </summary>
        Task WaitForActivationAsync();
    }
}

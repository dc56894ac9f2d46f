using System.Threading.Tasks;

namespace Google.Hpe.Service.GlobalState
{
    /// <summary>
    /// Adds for testability.
    /// </summary>
    // For testing.
    internal interface IGlobalStateModuleTestInterface : IGlobalStateModule
    {
        /// <summary>
        /// Wait until the class has been initialized and observation is started.
        /// </summary>
        public Task WaitUntilObservationStartedAsync();

        /// <summary>
        /// Wait until the module's observation has been idle.
        /// </summary>
        public Task WaitUntilIdleAsync();
    }
}

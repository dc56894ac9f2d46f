using System.Threading.Tasks;

namespace Google.Hpe.Service.Instances
{
    /// <summary>
    /// Adds on InstancesModuleTestInterface to provide an interface for testing.
    /// </summary>
    // For testing.
    internal interface IInstancesModuleTestInterface : IInstancesModule
    {
        /// <summary>
        /// Processes all of the State changes, if a change is detected.
        /// </summary>
        /// <returns>
        /// Returns if the initialization is set and returns whether any updates were pushed to state.
        /// </returns>
        Task<bool> ProcessAllStateChangesAsync();
    }
}

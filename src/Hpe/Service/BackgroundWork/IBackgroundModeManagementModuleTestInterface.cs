using System.Threading.Tasks;

namespace Google.Hpe.Service.BackgroundWork
{
    /// <summary>
    /// Used as an extension to <see cref="ServiceLib.Modules.BackgroundModeManagementModule"/> fields and properties
    /// for testing purposes. This is intended for our tests and should not be used anywhere else.
    /// </summary>
    internal interface IBackgroundModeManagementModuleTestInterface : IBackgroundModeManagementModule
    {
        /// <summary>
        /// Tests await this to know when the pending operation has completed.
        /// </summary>
        Task WaitUntilOperationCompletedAsync();
    }
}

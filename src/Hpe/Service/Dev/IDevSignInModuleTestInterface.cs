using System.Threading.Tasks;

namespace Google.Hpe.Service.Dev
{
    // For testing.
    internal interface IDevSignInModuleTestInterface : IDevSignInModule, IDevSignInController
    {
        /// <summary>
        /// Returns a task that only completes when DevSignInController has been returned via
        /// Activate.
        /// </summary>
        internal Task WaitForActivationAsync();

        /// <summary>
        /// Returns a task that only completes when all batched operations have been completed.
        /// Returns true when the operation is complete.
        /// Returns false if the operation was terminated because the idle Future will never complete
        /// and will keep containing if called again.
        /// </summary>
        internal Task<bool> WaitUntilIdleAsync();
    }
}

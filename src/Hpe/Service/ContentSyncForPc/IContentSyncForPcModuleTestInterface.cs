using System.Threading.Tasks;

namespace Google.Hpe.Service.ContentSyncForPc
{
    /// <summary>
    /// Adds extra function needed for tests.
    /// </summary>
    internal interface IContentSyncForPcModuleTestInterface : IContentSyncForPcModule
    {
        /// <summary>
        /// Wait until the PcGameLibrary observation starts.
        /// </summary>
        public Task WaitUntilPcGameLibraryObservationStartsAsync();

        /// <summary>
        /// Wait until content sync module is idle.
        /// </summary>
        public Task WaitUntilIdleAsync();
    }
}

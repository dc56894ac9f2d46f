using System.Threading;
using System.Threading.Tasks;

namespace Google.Hpe.Service.KiwiEmulator.GpuControl
{
    /// <summary>
    /// Handles GPU control requests.
    /// </summary>
    public interface IGpuControlCommController
    {
        /// <summary>
        /// Start listening for GPU control messages.
        /// </summary>
        void StartListening();

        /// <summary>
        /// Suspends vGPU and swapchain operations. Only returns true for models
        /// known to support both vGPU and swapchain suspension.
        /// </summary>
        Task<bool> SuspendAsync(CancellationToken token);

        /// <summary>
        /// Resume vGPU and swapchain operations.
        /// </summary>
        Task ResumeAsync(CancellationToken token);
    }
}

using System;
using System.Threading.Tasks;

namespace Google.Hpe.Service.CrashUploader
{
    /// <summary>
    /// Interface for Crash Uploader functionality.
    /// </summary>
    public interface ICrashUploaderModule
    {
        /// <summary>
        /// Triggered when a new crash is detected.
        /// </summary>
        /// <remarks>
        /// Not thread-safe; should be attached/detached from the main (UI) thread.
        /// </remarks>
        event EventHandler<CrashUploadingArgs> CrashUploading;

        /// <summary>
        /// Uploads a crash report to Crash server.
        /// </summary>
        /// <param name="crashUploaderParams">Crash uploader parameters.</param>
        /// <returns>True if the crash upload was successful.</returns>
        Task<bool> UploadCrashAsync(CrashUploaderParams crashUploaderParams);
    }
}

using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Hpe.Service.AppLibrary
{
    /// <summary>
    /// Interface representing a service downloading pc game
    /// </summary>
    internal interface IPcGameDownloader
    {
        /// <summary>
        /// Starts (asynchronously) downloading the file at |downloadUrl| to a new file with the raw filename contained in the url
        /// If the resulting content is ZIP file, this will write the zip contents intact to the destination directory (will not unzip)
        /// Additionally, reports download details via |progress| at about every 1% or 5 MiB (whichever is larger)
        /// </summary>
        /// <param name="packageName">Name of the package</param>
        /// <param name="downloadUrl">Where to download the content from</param>
        /// <param name="destinationDirectory">Where to put the content</param>
        /// <param name="expectedExtension">[Optional] Used as a sanity check on the downloaded file's extension. Not specifying this param (IE: null) will mute the check</param>
        /// <param name="progress">Callback for progress</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Task tracking execution of this method. Contains a FileInfo with the absolute path to the downloaded file</returns>
        Task<FileInfo> DownloadAsync(string packageName, string downloadUrl, DirectoryInfo destinationDirectory, string expectedExtension, Action<DownloadDetails> progress, CancellationToken cancellationToken);

        /// <summary>
        /// Struct to contain download details
        /// </summary>
        internal struct DownloadDetails
        {
            /// <summary>
            /// Total bytes to finish downloading the file.
            /// 0 = unknown, -1 = irrelevant
            /// </summary>
            internal long TotalSize { get; set; }

            /// <summary>
            /// Current bytes read
            /// </summary>
            internal long CurrentByte { get; set; }

            /// <summary>
            /// Max 100. 0 = unknown
            /// </summary>
            internal long ProgressPercentage { get; set; }
        }
    }
}

using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Service.Util;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.AppLibrary
{
    /// <summary>
    /// Downloads a PC game's installer or package into a folder, reporting progress as the bytes arrive.
    /// </summary>
    internal sealed class PcGameDownloader : IPcGameDownloader
    {
        private const int BufferSize = 81920;

        private readonly IHttpRequestManager _httpRequestManager;

        public PcGameDownloader(IHttpRequestManager httpRequestManager)
        {
            _httpRequestManager = Require.NotNull(httpRequestManager);
        }

        /// <summary>
        /// Saves the download as <c>packageName + expectedExtension</c> in the destination folder
        /// (replacing a file of that name) and returns it. A failed HTTP status throws; a cancelled
        /// or failed download leaves no partial file.
        /// </summary>
        public Task<FileInfo> DownloadAsync(string packageName, string downloadUrl, DirectoryInfo destinationDirectory,
            string expectedExtension, Action<IPcGameDownloader.DownloadDetails> progress,
            CancellationToken cancellationToken)
        {
            destinationDirectory.Create();
            var file = new FileInfo(Path.Combine(destinationDirectory.FullName, packageName + expectedExtension));
            return _httpRequestManager.SendGetAsync(downloadUrl, async response =>
            {
                response.EnsureSuccessStatusCode();
                var totalSize = response.Content.Headers.ContentLength ?? 0;
                try
                {
                    await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
                    await using (var destination = new FileStream(file.FullName, FileMode.Create, FileAccess.Write,
                                     FileShare.None, BufferSize, useAsync: true))
                    {
                        var buffer = new byte[BufferSize];
                        long currentByte = 0;
                        int read;
                        while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                        {
                            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                            currentByte += read;
                            progress?.Invoke(new IPcGameDownloader.DownloadDetails
                            {
                                TotalSize = totalSize,
                                CurrentByte = currentByte,
                                ProgressPercentage = totalSize > 0 ? currentByte * 100 / totalSize : 0,
                            });
                        }
                    }
                }
                catch
                {
                    file.Delete();
                    throw;
                }

                file.Refresh();
                return file;
            }, cancellationToken);
        }
    }
}

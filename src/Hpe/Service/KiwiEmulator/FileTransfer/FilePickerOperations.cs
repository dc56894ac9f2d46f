using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.SystemNative;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;
using Google.Play.Games.Service.Resources;
using Microsoft.Win32;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Google.Hpe.Service.KiwiEmulator.FileTransfer
{
    /// <summary>
    /// Operations on the file picker outside Game Center.
    /// </summary>
    public sealed class FilePickerOperations : IFilePickerOperations
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private static readonly byte[] _pngHeader = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
        private static readonly byte[] _jpegHeaderPrefix = [0xFF, 0xD8, 0xFF];
        private static readonly byte[] _ftypSignature = [0x66, 0x74, 0x79, 0x70];

        private readonly Dispatcher _dispatcher;
        private readonly IUser32NativeMethods _user32NativeMethods;

        public FilePickerOperations(Dispatcher dispatcher, IUser32NativeMethods user32NativeMethods)
        {
            _dispatcher = Require.NotNull(dispatcher);
            _user32NativeMethods = Require.NotNull(user32NativeMethods);
        }

        /// <summary>
        /// Shows the Windows OpenFileDialog for the user to pick a file.
        /// </summary>
        /// <param name="filter">The file type filter.</param>
        /// <returns>The selected file path, or null if the user cancelled.</returns>
        public async Task<string?> ShowFileDialogAsync(string filter, string gameTitle, CancellationToken cancellationToken)
        {
            // The title is also how CloseDialog finds the window later, so it must match the
            // dialog's caption exactly.
            string dialogTitle = StringResources.FilePickerDialogTitleFormat.Replace("{GAME_TITLE}", gameTitle);

            // Link our cancellation token so the wait below can be stopped once the dialog completes.
            CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);


            Task<string?> dialogTask;
            try
            {
                // Start the dialog task on the WPF dispatcher
                dialogTask = _dispatcher.InvokeAsync(() =>
                {
                    // Re-checked on the dispatcher thread because the token may have been
                    // cancelled while the call was queued. Returning null here looks the same as a
                    // user cancel.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return null;
                    }

                    OpenFileDialog openFileDialog = new OpenFileDialog
                    {
                        Title = dialogTitle,
                        Filter = filter,
                        CheckFileExists = true,
                        CheckPathExists = true,
                        Multiselect = false
                    };

                    // ShowDialog returns a nullable bool. Only an explicit true counts as a pick;
                    // false or null yields null.
                    return openFileDialog.ShowDialog() == true ? openFileDialog.FileName : null;
                }).Task;

                // Wait for either the dialog to finish OR the cancellation signal
                Task cancellationTask = Task.Delay(Timeout.InfiniteTimeSpan, linkedCts.Token);
                try
                {
                    // The outer await picks whichever task finished first. The inner await
                    // rethrows its result, so a cancelled delay surfaces as
                    // OperationCanceledException.
                    await await Task.WhenAny(dialogTask, cancellationTask);
                }
                catch (OperationCanceledException)
                {
                    // Cancel is called because Game Center closed or terminated.
                    CloseDialog(dialogTitle);
                    // WM_CLOSE is posted rather than awaited. The dispatcher task may still finish
                    // later, and its result is discarded.
                    throw;
                }
                
                // Dialog completed normally, trigger the linked cancellation to cancel the delay task
                linkedCts.Cancel();

                // Cancelling the linked source ends the otherwise infinite delay so it does not
                // outlive this call. The dialog task is already complete at this point.
                return await dialogTask;
            }
            finally
            {
                linkedCts.Dispose();
            }
        }

        private void CloseDialog(string dialogTitle)
        {
            // The window is matched by title alone, so any other top-level window with the same
            // caption could be matched instead.
            nint dialogWindowHandle = _user32NativeMethods.FindWindow(null, dialogTitle);
            if (dialogWindowHandle != IntPtr.Zero)
            {
                // Post WM_CLOSE, to ensure the window closes.
                _user32NativeMethods.PostMessage(dialogWindowHandle, Constants.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Validates that the given file exists and matches the requested MIME type.
        /// </summary>
        /// <param name="path">The absolute file path.</param>
        /// <param name="mimeType">The requested MIME type.</param>
        /// <returns>An error code if validation fails, or null if the file is valid.</returns>
        public FilePickerFailureResult.Types.ErrorCode? ValidateFile(string path, string mimeType)
        {
            // File existence check
            if (!File.Exists(path))
            {
                _log.Warn($"Validation failed: File does not exist at {path}");
                return FilePickerFailureResult.Types.ErrorCode.InvalidFile;
            }

            try
            {
                // A path with no extension gives an empty string, which fails every MIME match
                // below.
                string extension = Path.GetExtension(path).ToLowerInvariant();
                // A null mimeType becomes null here and falls to the default branch, which returns
                // InvalidRequest.
                string normalizedMimeType = mimeType?.ToLowerInvariant();

                // MIME type <-> File extension match
                bool mimeMatches;
                switch (normalizedMimeType)
                {
                    case "image/png":
                        mimeMatches = extension == ".png";
                        break;
                    case "image/jpeg":
                    case "image/jpg":
                        mimeMatches = extension == ".jpg" || extension == ".jpeg";
                        break;
                    case "video/mp4":
                        mimeMatches = extension == ".mp4";
                        break;
                    case "image/*":
                        mimeMatches = extension == ".png" || extension == ".jpg" || extension == ".jpeg";
                        break;
                    case "video/*":
                        mimeMatches = extension == ".mp4";
                        break;
                    // Only the listed MIME types are supported. Anything else is treated as a bad
                    // request, not a bad file.
                    default:
                        _log.Error($"ValidateFile called with unsupported mimeType: {mimeType}");
                        return FilePickerFailureResult.Types.ErrorCode.InvalidRequest;
                }

                if (!mimeMatches)
                {
                    _log.Warn($"Validation failed: mime is {mimeType} but extension is '{extension}'");
                    return FilePickerFailureResult.Types.ErrorCode.InvalidFile;
                }

                // Magic-number/signature check
                // Read the first bytes (PNG and JPEG need 8 and 3, MP4 needs up to 12 for brands).
                // Read 64 bytes to be safe.
                byte[] header = new byte[64];
                // FileShare.Read lets other readers keep the file open but fails if another
                // process holds it open for writing. That failure lands in the generic catch as
                // InternalError.
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // A single Read may return fewer than 64 bytes for a short file. Every check
                    // below uses bytesRead, not header.Length, so zeroed tail bytes are never
                    // inspected.
                    int bytesRead = fs.Read(header, 0, header.Length);

                    if (extension == ".png")
                    {
                        #pragma warning disable BclSecureExpression
                        if (!ValidateHeader(new ReadOnlySpan<byte>(header, 0, bytesRead), _pngHeader))
                        {
                            return FilePickerFailureResult.Types.ErrorCode.InvalidFile;
                        }
                        #pragma warning restore BclSecureExpression
                        return null;
                    }
                    else if (extension == ".jpg" || extension == ".jpeg")
                    {
                        #pragma warning disable BclSecureExpression
                        if (!ValidateHeader(new ReadOnlySpan<byte>(header, 0, bytesRead), _jpegHeaderPrefix))
                        {
                            return FilePickerFailureResult.Types.ErrorCode.InvalidFile;
                        }
                        #pragma warning restore BclSecureExpression
                        return null;
                    }
                    else if (extension == ".mp4")
                    {

                        // Files shorter than 8 bytes are rejected before the signature search.
                        if (bytesRead < 8)
                        {
                            return FilePickerFailureResult.Types.ErrorCode.InvalidFile;
                        }

                        // scan the bytes read for the literal 'ftyp' signature bytes to account for both standard layouts
                        #pragma warning disable BclSecureExpression
                        int ftypIndex = new ReadOnlySpan<byte>(header, 0, bytesRead).IndexOf(_ftypSignature);
                        #pragma warning restore BclSecureExpression
                        // The signature is accepted at any offset within the bytes read. For
                        // example, a typical file has its box size in bytes 0 to 3 and the
                        // signature at offset 4.
                        if (ftypIndex != -1)
                        {
                            return null;
                        }

                        _log.Warn($"MP4 validation failed: 'ftyp' signature not found in the first {bytesRead} bytes.");
                        return FilePickerFailureResult.Types.ErrorCode.InvalidFile;
                    }
                    else
                    {
                        // Reached only if an extension passes the MIME match above but has no
                        // branch here. Such files are rejected rather than accepted unchecked.
                        _log.Error($"Validation failed: Extension '{extension}' is allowed for mime '{mimeType}', ",
                            $"but has no magic number check.");
                        return FilePickerFailureResult.Types.ErrorCode.InvalidFile;
                    }
                }
            }
            catch (UnauthorizedAccessException uae)
            {
                _log.Error($"Access denied validating file {path}: {uae}");
                return FilePickerFailureResult.Types.ErrorCode.PlatformError;
            }
            catch (Exception e)
            {
                _log.Error($"Error validating file {path}: {e}");
                return FilePickerFailureResult.Types.ErrorCode.InternalError;
            }
        }

        /// <summary>
        /// Compares the read file header to the expected magic numbers from memory.
        /// </summary>
        /// <remarks>Span matches Memoryextensions.SequenceEqual but returns immediately on non-match.</remarks>
        private static bool ValidateHeader(ReadOnlySpan<byte> header, ReadOnlySpan<byte> expectedHeader)
        {
            // A file shorter than the expected signature is a mismatch, not an error. This also
            // keeps the indexing below in range.
            if (header.Length < expectedHeader.Length) {
                return false;
            }

            for (int i =  0; i < expectedHeader.Length; i++)
            {
                if (expectedHeader[i] != header[i])
                {
                    return false;
                }
            }

            return true;
        }
    }
}

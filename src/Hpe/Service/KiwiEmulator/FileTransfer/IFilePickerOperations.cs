using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Service.V1;

namespace Google.Hpe.Service.KiwiEmulator.FileTransfer;

/// <summary>
/// Wrapper interface for file picker operations to support both classic dialog and OS Picker API.
/// </summary>
public interface IFilePickerOperations
{
    /// <summary>
    /// Shows file dialog or picker and returns the selected file path.
    /// Returns null if cancelled.
    /// </summary>
    public Task<string?> ShowFileDialogAsync(string filter, string? gameTitle, CancellationToken cancellationToken);

    /// <summary>
    /// Validates the file at the given path against size and MIME type restrictions.
    /// Returns null if valid, or the error code if validation fails.
    /// </summary>
    public FilePickerFailureResult.Types.ErrorCode? ValidateFile(string path, string? mimeType);
}

using System;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.AppSession;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Service.Emulator.API;

namespace Google.Hpe.Service.KiwiEmulator.FileTransfer
{
    /// <summary>
    /// Handles one file picker request from Android: shows the file dialog titled with the game of
    /// the request's app session, checks the picked file against the requested MIME type, and answers
    /// the request once the emulator is ready. The processor invalidates itself once it has answered;
    /// when its host or the app session goes away first, an open dialog is closed and no answer is
    /// sent.
    /// </summary>
    public sealed class FilePickerProcessor : Scope
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly FilePickerRequest _request;
        private readonly IEmulatorController _emulatorController;
        private readonly Scoped<IAppSessionScope> _appSessionScope;
        private readonly IFilePickerOperations _filePickerOperations;

        private FilePickerProcessor(
            FilePickerRequest request,
            IEmulatorController emulatorController,
            Scoped<IAppSessionScope> appSessionScope,
            IFilePickerOperations filePickerOperations)
            : base($"{nameof(FilePickerProcessor)}({request.RequestId})")
        {
            _request = request;
            _emulatorController = emulatorController;
            _appSessionScope = appSessionScope;
            _filePickerOperations = filePickerOperations;
        }

        /// <summary>
        /// The open file dialog filter for a MIME type the picked file may have, or null when the
        /// MIME type is not one <see cref="IFilePickerOperations.ValidateFile"/> accepts.
        /// </summary>
        internal static string? GetFileDialogFilter(string? mimeType)
        {
            string? patterns = mimeType?.ToLowerInvariant() switch
            {
                "image/png" => "*.png",
                "image/jpeg" or "image/jpg" => "*.jpg;*.jpeg",
                "image/*" => "*.png;*.jpg;*.jpeg",
                "video/mp4" or "video/*" => "*.mp4",
                _ => null,
            };
            return patterns == null ? null : $"{mimeType} ({patterns})|{patterns}";
        }

        protected override async Task OnActiveAsync()
        {
            var response = new FilePickerResponse
            {
                RequestId = _request.RequestId,
                UserId = _request.UserId,
            };

            FilePickerFailureResult.Types.ErrorCode? errorCode = await PickFileAsync(response);
            if (errorCode != null)
            {
                response.FailureResult = new FilePickerFailureResult { ErrorCode = errorCode.Value };
            }

            // Waits for the emulator to be ready; this scope ends with the ready scope if it goes away.
            IEmulatorReadyController readyController =
                await AddGuardiansAsync(_emulatorController.GetEmulatorReadyScope());
            if (!await readyController.SendFilePickerResponseAsync(response))
            {
                _log.Warn($"File picker response for request {_request.RequestId} was not sent.");
            }

            Invalidate();
        }

        /// <summary>
        /// Shows the dialog and checks the picked file, setting its URI on <paramref name="response"/>.
        /// Returns the error code to answer with, or null when a valid file was picked or none was.
        /// </summary>
        private async Task<FilePickerFailureResult.Types.ErrorCode?> PickFileAsync(FilePickerResponse response)
        {
            if (!_appSessionScope.IsActive)
            {
                _log.Error($"No active app session for {_request.PackageName} (Req: {_request.RequestId})");
                return FilePickerFailureResult.Types.ErrorCode.InternalError;
            }

            string? filter = GetFileDialogFilter(_request.MimeType);
            if (filter == null)
            {
                _log.Error($"Unsupported mimeType {_request.MimeType} (Req: {_request.RequestId})");
                return FilePickerFailureResult.Types.ErrorCode.InvalidRequest;
            }

            // From here on, the end of the app session invalidates this scope, which closes the dialog.
            IAppSessionScope appSession = await AddGuardiansAsync(_appSessionScope);
            string gameTitle = string.IsNullOrEmpty(appSession.Request?.Title)
                ? _request.PackageName
                : appSession.Request.Title;

            string? path;
            try
            {
                path = await _filePickerOperations.ShowFileDialogAsync(filter, gameTitle, InvalidationToken);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                _log.Error($"File dialog failed (Req: {_request.RequestId}): {e}");
                return FilePickerFailureResult.Types.ErrorCode.PlatformError;
            }

            if (path == null)
            {
                _log.Info($"No file picked (Req: {_request.RequestId})");
                return null;
            }

            FilePickerFailureResult.Types.ErrorCode? errorCode =
                _filePickerOperations.ValidateFile(path, _request.MimeType);
            if (errorCode == null)
            {
                response.FileUri = new Uri(path).AbsoluteUri;
            }

            return errorCode;
        }

        /// <summary>
        /// Creates the processor of one request; its host adopts it, which starts it.
        /// </summary>
        public sealed class Factory : IFilePickerProcessorFactory
        {
            private readonly IFilePickerOperations _filePickerOperations;

            public Factory(IFilePickerOperations filePickerOperations)
            {
                _filePickerOperations = Require.NotNull(filePickerOperations);
            }

            public FilePickerProcessor Create(
                FilePickerRequest request,
                IEmulatorController emulatorController,
                Scoped<IAppSessionScope> appSessionScope) =>
                new(Require.NotNull(request), Require.NotNull(emulatorController),
                    Require.NotNull(appSessionScope), _filePickerOperations);
        }
    }
}

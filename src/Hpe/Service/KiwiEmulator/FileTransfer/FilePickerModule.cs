using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.AppSession;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;
using Google.Play.Games.Service.AndroidUsers.API;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Games.Service.Phenotype;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Hpe.Service.KiwiEmulator.FileTransfer
{
    /// <summary>
    /// Module responsible for observing file picker requests from the emulator 
    /// and dispatching them to individual FilePickerProcessor instances.
    /// </summary>
    public sealed class FilePickerModule : Module<EmulatorCompatible>
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly IEmulatorModule _emulatorModule;
        private readonly IAppSessionModule _appSessionModule;
        private readonly IAndroidUsersModule _androidUsersModule;
        private readonly IFilePickerProcessorFactory _filePickerProcessorFactory;

        /// <summary>
        /// Initializes the FilePickerModule and sets up observation for incoming requests.
        /// </summary>
        /// <param name="emulatorModule">The emulator module for hardware events.</param>
        /// <param name="phenotypeModule">The phenotype module for feature flags.</param>
        /// <param name="appSessionModule">The app session module for session-scoped GCC instances.</param>
        /// <param name="androidUsersModule">The Android users module for user token validation.</param>
        /// <param name="filePickerProcessorFactory">The factory for creating per-request processors.</param>
        public FilePickerModule(
            IEmulatorModule emulatorModule,
            IPhenotypeModule phenotypeModule,
            IAppSessionModule appSessionModule,
            IAndroidUsersModule androidUsersModule,
            IFilePickerProcessorFactory filePickerProcessorFactory)
        {
            _emulatorModule = Require.NotNull(emulatorModule);
            Require.NotNull(phenotypeModule);
            _appSessionModule = Require.NotNull(appSessionModule);
            _androidUsersModule = Require.NotNull(androidUsersModule);
            _filePickerProcessorFactory = Require.NotNull(filePickerProcessorFactory);

            // Begin scoped observation of file picker requests when both the phenotype
            // flags and emulator controller are available.
            WhenActive(phenotypeModule.FlagsController, _emulatorModule.Controller)
                .AsyncCall(ObserveFilePickerRequestsAsync);
        }

        /// <summary>
        /// Main entry point for observing file picker requests.
        /// Sets up an event handler that spawns a FilePickerProcessor for each incoming request,
        /// adopting it into this module's scope for proper disposal when the module is disposed.
        /// </summary>
        /// <param name="flagsController">The phenotype flags controller (scoped).</param>
        /// <param name="emulatorController">The emulator controller (scoped).</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        private async Task ObserveFilePickerRequestsAsync(
            IPhenotypeFlagsController flagsController,
            IEmulatorController emulatorController,
            CancellationToken cancellationToken)
        {
            // Runs once for each emulator event. Requests are dropped silently, with no response,
            // when the feature flag is off or the request id is missing.
            EventHandler<SystemEventArgs<FilePickerRequest>> handler = (sender, args) =>
            {
                if (!flagsController.Flags.KiwiEmulatorFeature.EnableNativeFileBridge)
                {
                    return;
                }

                FilePickerRequest? request = args?.Data;
                if (request == null || string.IsNullOrEmpty(request.RequestId))
                {
                    return;
                }

                // An unknown user still gets an InternalError response, so the emulator side is
                // not left waiting on this request id.
                AndroidUserToken? userToken = _androidUsersModule.FindAndroidUserTokenById(request.UserId);
                if (userToken == null)
                {
                    _log.Error($"User token not found for UserId: {request.UserId} (Req: {request.RequestId})");
                    FilePickerResponse failureResponse = new FilePickerResponse
                    {
                        RequestId = request.RequestId,
                        UserId = request.UserId,
                        FailureResult = new FilePickerFailureResult
                        {
                            ErrorCode = FilePickerFailureResult.Types.ErrorCode.InternalError
                        }
                    };

                    // The failure response is sent only once the emulator reports ready. The call
                    // is scoped to this module, so it is dropped if the module goes inactive
                    // first.
                    WhenActive(emulatorController.GetEmulatorReadyScope())
                        .AsyncCall(async (readyController, _) =>
                        {
                            await readyController.SendFilePickerResponseAsync(failureResponse);
                        });
                    return;
                }

                AppSessionKey sessionKey = new AppSessionKey(request.PackageName, userToken);
                Scoped<IAppSessionScope> appSessionScope = _appSessionModule.GetAppSessionScope(sessionKey);

                FilePickerProcessor processor = _filePickerProcessorFactory.Create(
                    request,
                    emulatorController,
                    appSessionScope);

                // Adopting ties the processor's lifetime to this module's scope, so it is disposed
                // together with the module.
                Adopt(processor);
            };

            // The handler is attached only for the lifetime of this active scope. The finally
            // block detaches it on cancellation so that events stop creating processors.
            _emulatorModule.FilePickerRequestReceived += handler;

            try
            {
                // Keep the scope alive indefinitely until cancelled
                await Task.Delay(Timeout.InfiniteTimeSpan, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Probably exiting.
            }
            finally
            {
                _emulatorModule.FilePickerRequestReceived -= handler;
            }
        }
    }
}

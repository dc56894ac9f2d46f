/*
 * At the end of an app session, this uploads the session's changed input map to the gateway in the
 * background, if several checks pass. HandleAppSessionEnded reads the package name, version,
 * changed map and user controller from the scope right away, then queues UploadGameControlsAsync
 * on BackgroundOperations. The upload goes ahead only if all of these hold: a changed map exists,
 * a phenotype flag enables collection, the user allows usage diagnostics, and the map's origin is
 * one of three prepopulated kinds. It then sends the sanitized map through the user's
 * authenticated account scope and waits for a flag-set timeout. The outcome is logged and recorded
 * through that user's recorder logger.
 */
using System;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.InputMap;
using Google.Hpe.Service.UserSettings;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.AndroidUsers.API;
using Google.Play.Games.Service.GatewayClient.Api;
using Google.Play.Games.Service.Phenotype;

namespace Google.Hpe.Service.AppSession
{
    using InputMap = Google.Hpe.Shared.V1.InputMap;

    public sealed class GameControlsUploader : ScopeHosted
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly IGatewayClientModule _gatewayClientModule;
        private readonly IPhenotypeModule _phenotypeModule;
        private readonly IUserSettingsModule _userSettingsModule;

        public GameControlsUploader(
            IGatewayClientModule gatewayClientModule,
            IPhenotypeModule phenotypeModule,
            IUserSettingsModule userSettingsModule) : base()
        {
            _gatewayClientModule = gatewayClientModule.NotNull();
            _phenotypeModule = phenotypeModule.NotNull();
            _userSettingsModule = userSettingsModule.NotNull();
        }

        /// <summary>
        /// Reads everything it needs from the scope before the upload starts, and queues the upload
        /// instead of awaiting it, so the caller returns at once.
        /// </summary>
        public void HandleAppSessionEnded(IAppSessionScope sessionScope)
        {
            AppSessionState sessionState = sessionScope.ObservableAppSessionState.GetCurrentState();

            BackgroundOperations.Add(UploadGameControlsAsync(
                sessionState.PackageName,
                sessionState.VersionName,
                sessionScope.GetInputMapIfChanged(),
                sessionScope.AndroidUserController));
        }

        private async Task UploadGameControlsAsync(
            string packageName,
            string packageVersion,
            InputMap? changedInputMap,
            IAndroidUserController androidUserController)
        {
            // When the checks fail, it returns quietly and records no event.
            if (!await ShouldUploadGameControlsAsync(changedInputMap))
            {
                return;
            }

            // changedInputMap is not null here, because ShouldUploadGameControlsAsync tests for
            // null first.
            UploadGameControlsRequest request = new()
            {
                PackageName = packageName,
                PackageVersion = packageVersion,
                InputMap = InputMapUtil.SanitizeForUpload(changedInputMap),
            };

            // A flag value of zero or less falls back to 5 seconds; for example, 0 gives 5 s and
            // 12 gives 12 s.
            int timeoutSeconds = await WhenActive(_phenotypeModule.FlagsController)
                .BlockingReturn(f => f.Flags.AdvancedControlsFeature.InputMapUploadTimeoutSeconds);
            if (timeoutSeconds <= 0)
            {
                timeoutSeconds = 5;
            }

            // Every outcome event below shares these details, which tag it with the package name
            // and version.
            RecordDetails recordDetails = new()
            {
                PackageDetails = new()
                {
                    PackageName = packageName,
                    VersionString = packageVersion
                }
            };

            IRecorderLogger recorderLogger = androidUserController.RecorderLogger;
            try
            {
                // The user may have no account controller (the ?. operator), which also gives a
                // null scope, and that is recorded as not logged in.
                Scoped<IAuthenticatedAccountController>? authScope = androidUserController.AccountController?.GetAuthenticatedScope();
                if (authScope == null)
                {
                    _log.Info($"Did not upload changed InputMap for {packageName}; auth scope unavailable");
                    recorderLogger.LogInstantEventWithDescriptor(BattlestarEventCode.GameControlUploadRequest, (long)InputMapUploadResult.ErrorNotLoggedIn, recordDetails);
                    return;
                }

                // The lambda gets the authenticated controller and a token from the active auth
                // scope, and every in-lambda outcome records its own event.
                await WhenActive(authScope).AsyncCall(async (authenticatedAccountController, cancellationToken) =>
                {
                    _log.Info($"Uploading changed InputMap for {packageName}");
                    Task<bool> uploadTask = _gatewayClientModule.UploadGameControlsAsync(request, authenticatedAccountController, cancellationToken);
                    // CompletesWithinAsync returns false once the timeout passes. The upload task
                    // itself is not cancelled by this, so only the recorded result changes to a
                    // timeout.
                    if (await uploadTask.CompletesWithinAsync(TimeSpan.FromSeconds(timeoutSeconds)))
                    {
                        // Once CompletesWithinAsync reports completion, awaiting again reads the
                        // bool result without waiting.
                        if (await uploadTask)
                        {
                            _log.Info($"Successfully uploaded InputMap for {packageName}");
                            recorderLogger.LogInstantEvent(BattlestarEventCode.GameControlUploadSuccess, recordDetails);
                        }
                        else
                        {
                            _log.Warn($"Failed to upload InputMap for {packageName}");
                            recorderLogger.LogInstantEventWithDescriptor(BattlestarEventCode.GameControlUploadRequest, (long)InputMapUploadResult.ErrorFailedRequest, recordDetails);
                        }
                    }
                    else
                    {
                        _log.Warn($"Upload timed out for {packageName}");
                        recorderLogger.LogInstantEventWithDescriptor(BattlestarEventCode.GameControlUploadRequest, (long)InputMapUploadResult.ErrorTimeout, recordDetails);
                    }
                });
            }
            catch (ScopeInvalidatedException e)
            {
                // WhenActive(authScope) throws this when the scope is no longer valid, and it gets
                // a result code of its own.
                _log.Info($"Skipped uploading InputMap for {packageName}, invalidated auth scope: {e}");
                recorderLogger.LogInstantEventWithDescriptor(BattlestarEventCode.GameControlUploadRequest, (long)InputMapUploadResult.ErrorInvalidatedScope, recordDetails);
            }
            catch (Exception e)
            {
                // Any other exception is logged as an error and still leaves one recorded event.
                _log.Error($"Error uploading InputMap for {packageName}: {e}");
                recorderLogger.LogInstantEventWithDescriptor(BattlestarEventCode.GameControlUploadRequest, (long)InputMapUploadResult.ErrorTimeout, recordDetails);
            }
        }

        /// <summary>
        /// The &amp;&amp; chain short-circuits from left to right. A null map stops the chain
        /// before any flag or setting is read, and the origin check runs last, so it only ever sees
        /// a non-null map.
        /// </summary>
        private async Task<bool> ShouldUploadGameControlsAsync(InputMap? changedInputMap)
        {
            return changedInputMap != null
                && await WhenActive(_phenotypeModule.FlagsController)
                    .BlockingReturn(f => f.Flags.AdvancedControlsFeature.EnableInputMapCollection)
                && await WhenActive(_userSettingsModule.Controller)
                    .BlockingReturn(c => c.UsageDiagnosticsReportingEnabled)
                && IsUploadableGameControlsType(changedInputMap);
        }

        /// <summary>
        /// Any origin other than these three returns false, so no upload happens.
        /// </summary>
        private static bool IsUploadableGameControlsType(InputMap changedInputMap)
        {
            var origin = InputMapUtil.CalculateOrigin(changedInputMap);
            return origin == InputMapDetails.Types.Origin.DefaultPrepopulated ||
                origin == InputMapDetails.Types.Origin.EdittedDefaultPrepopulated ||
                origin == InputMapDetails.Types.Origin.UserSetWithPrepopulatedSubset;
        }
    }
}

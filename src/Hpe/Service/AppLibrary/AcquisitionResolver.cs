/*
 * Fills in a missing game install referrer on an install request by asking the Play gateway for
 * one, but only while a phenotype flag allows it. ResolveGameInstallAcquisitionAsync checks the
 * flag and the request, then calls FetchReferrerAsync, which runs DoFetchReferrerAsync while the
 * authenticated account scope is active. The fetch combines the caller's cancellation token with a
 * ten-second timeout and logs a request event. It logs a success event only when a non-empty
 * referrer comes back. Timeouts and gateway errors inside the call become a null result, so the
 * request keeps its old value, while a cancellation from the caller is rethrown.
 */
using System;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Scoping;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using JetBrains.Annotations;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.GatewayClient.Api;
using Google.Play.Games.Service.Recorder.API;
using Google.Hpe.Service.V1;

namespace Google.Hpe.Service.AppLibrary
{
    [UsedImplicitly]
    public sealed class AcquisitionResolver : ScopeHosted, IAcquisitionResolver
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly IPhenotypeModule _phenotypeModule;
        private readonly IGatewayClientModule _gatewayClientModule;
        private readonly IDelayerLite _delayerLite;
        private readonly IRecorderModule _recorderModule;

        /// <summary>
        /// Upper bound for one gateway call; when it elapses, DoFetchReferrerAsync treats the
        /// resulting cancellation as a timeout and returns null.
        /// </summary>
        private static readonly TimeSpan _playGatewayTimeout = TimeSpan.FromSeconds(10);

        public AcquisitionResolver(
            IPhenotypeModule phenotypeModule,
            IGatewayClientModule gatewayClientModule,
            IDelayerLite delayerLite,
            IRecorderModule recorderModule
        )
        {
            _phenotypeModule = Require.NotNull(phenotypeModule);
            _gatewayClientModule = Require.NotNull(gatewayClientModule);
            _delayerLite = Require.NotNull(delayerLite);
            _recorderModule = Require.NotNull(recorderModule);
        }

        public async Task ResolveGameInstallAcquisitionAsync(
            InstallGameRequest request,
            Scoped<IAuthenticatedAccountController> authedAccountScope
        )
        {
            // The flag is read through the flags controller scope; when it is off, the request is
            // returned unchanged and no server call is made.
            var requestReferrerEnabled = await WhenActive(_phenotypeModule.FlagsController).BlockingReturn(
                f => f.Flags.DevUaFeature.RequestReferrerEnabled
            );
            if (!requestReferrerEnabled)
            {
                return;
            }

            // A referrer already on the request wins, so the server is asked only when the field
            // is null or empty; a null request also ends here.
            if (request is null || !string.IsNullOrEmpty(request.GameInstallReferrer))
            {
                return;
            }

            _log.Info($"No referrer found for {request.PackageName}; attempting to fetch from server");
            var referrer = await FetchReferrerAsync(request.PackageName, authedAccountScope);
            // A null or empty result, whether from a timeout, an error or a server with no
            // referrer, leaves the request's field as it was.
            if (string.IsNullOrEmpty(referrer))
            {
                return;
            }

            request.GameInstallReferrer = referrer;
        }
        
        public async Task<string> FetchReferrerAsync(
            string packageName, Scoped<IAuthenticatedAccountController> authedAccountScope)
        {
            // The fetch runs inside the account scope, and the token that WhenActive supplies is
            // passed on as externalCt.
            return await WhenActive(authedAccountScope).AsyncReturn(
                (authedAccountController, ct) => DoFetchReferrerAsync(packageName, authedAccountController, ct)
            );
        }

        private async Task<string> DoFetchReferrerAsync(
            string packageName, IAuthenticatedAccountController account, CancellationToken externalCt)
        {
            // The linked source fires when either the caller's token is cancelled or the timer
            // below elapses, and it is disposed when the method returns.
            using var linkedCts = externalCt.CreateLinkedCancellationTokenSource();
            linkedCts.CancelAfterAsync(_delayerLite, _playGatewayTimeout);

            var logger = _recorderModule.GetAccountRecorderLogger(account);
            var recordDetails = CreateFetchReferrerRecordDetails(packageName);
            // The request event is logged before the call, and the same record details are reused
            // for the success event further down.
            logger.LogInstantEvent(BattlestarEventCode.AppReferrerSuccessfulFetchReferrerCallRequest, recordDetails);

            FetchReferrerRequest request;
            ReferrerInfo response;
            try
            {
                request = CreateFetchReferrerRequest(packageName);
                response = await _gatewayClientModule.FetchReferrerAsync(
                    request, account, linkedCts.Token
                );
            }
            catch (OperationCanceledException)
            {
                // Only the caller's token can make this true, so a linked cancellation without it
                // means the ten-second timer fired and is handled as a timeout.
                if (externalCt.IsCancellationRequested)
                {
                    _log.Warn($"FetchReferrerAsync for {packageName} externally cancelled");
                    throw;
                }

                _log.Warn($"FetchReferrerAsync timed out for {packageName}");
                return null;
            }
            catch (Exception e)
            {
                _log.Warn($"Error when calling FetchReferrerAsync for {packageName}: {e}");
                return null;
            }

            // Covers both a null response and an empty referrer; neither one logs the success
            // event.
            if (string.IsNullOrEmpty(response?.Referrer))
            {
                return null;
            }

            // Reached only with a non-empty referrer, so this success event marks calls that
            // actually produced a value.
            logger.LogInstantEvent(BattlestarEventCode.AppReferrerSuccessfulFetchReferrerCall, recordDetails);

            return response.Referrer;
        }

        private static FetchReferrerRequest CreateFetchReferrerRequest(string packageName)
        {
            return new FetchReferrerRequest
            {
                GameInstallReferrer = new FetchReferrerRequest.Types.GameInstallReferrer
                {
                    PackageName = packageName
                }
            };
        }

        private static RecordDetails CreateFetchReferrerRecordDetails(string packageName)
        {
            return new RecordDetails
            {
                PackageDetails = new PackageDetails
                {
                    PackageName = packageName
                }
            };
        }
    }
}

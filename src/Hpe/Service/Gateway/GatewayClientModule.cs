/*
 * Keeps a gRPC client for the gateway service current and offers one typed async wrapper per RPC
 * on top of it. KeepClientUpdatedAsync builds a new client whenever flags refresh or the PcId
 * state changes. It commits that client, with its endpoint, PcId and PcId wait limit, as one
 * snapshot in _rpcClientInfo. Each public call reads that snapshot, fetches an access token within
 * four seconds, and makes one RPC. Most calls log failures and return an empty or fallback value.
 * Calls that need a PcId first wait for a snapshot that has one, and the encryption-key calls let
 * RPC errors reach the caller.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.Gateway;
using Google.Hpe.Service.SystemSettings;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Service.GatewayClient.Api;
using Google.Play.Games.Service.GoogleDesktopServices.PcId;
using Grpc.Auth;
using Grpc.Core;

using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;


using static Google.Play.Gateway.Adapter.Battlestar.V1.Proto.PlayGatewayBattlestarService;

namespace Google.Hpe.Service.Gateway
{
    public class GatewayClientModule : Module<BssStages.Runnable>, IGatewayClientModuleTestInterface, IGatewayClientModule
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly IDelayer                        _delayer;
        private readonly IPhenotypeModule                _phenotypeModule;
        private readonly IGdsPcIdModule                  _gdsPcIdModule;
        private readonly IPlayGatewayBattlestarServiceClientFactory _rpcClientFactory;

        /// <summary>
        /// Single shared snapshot of client, endpoint, PcId and PcId timeout. The handler in
        /// KeepClientUpdatedAsync is its only writer, and every RPC method reads it, so all four
        /// values always come from the same commit.
        /// </summary>
        private readonly MutableObservable<RpcClientInfo> _rpcClientInfo;

        private static readonly TimeSpan _getCredentialsTimeout = TimeSpan.FromSeconds(4);

        /// <summary>
        /// Client may hold null when the factory threw, so every consumer must tolerate a null
        /// client.
        /// </summary>
        private readonly record struct RpcClientInfo(PlayGatewayBattlestarServiceClient Client, string Endpoint, string PcId, TimeSpan PcIdTimeout);

        /// <summary>
        /// Test-only views: the fixed credential timeout, the PcId timeout of the current snapshot,
        /// and the last non-empty token sent.
        /// </summary>
        System.TimeSpan IGatewayClientModuleTestInterface.GetCredentialsTimeout => _getCredentialsTimeout;
        System.TimeSpan IGatewayClientModuleTestInterface.GetPcIdTimeout => _rpcClientInfo.GetCurrentState().PcIdTimeout;
        string IGatewayClientModuleTestInterface.LastUsedAccessToken => _lastUsedAccessToken;

        public GatewayClientModule(
            IDelayer                                 delayer,
            IPhenotypeModule                         phenotypeModule,
            ISystemSettingsModule                    systemSettingsModule,
            IGdsPcIdModule                           gdsPcIdModule,
            IPlayGatewayBattlestarServiceClientFactory rpcClientFactory
        ) : base()
        {
            _delayer = Require.NotNull(delayer);
            _phenotypeModule = Require.NotNull(phenotypeModule);
            // Used only to reach HardwareProvider below; the module itself is not stored.
            Require.NotNull(systemSettingsModule);
            _gdsPcIdModule = Require.NotNull(gdsPcIdModule);
            _rpcClientFactory = Require.NotNull(rpcClientFactory);

            // Until the first commit, the snapshot is the default record: null client, null
            // endpoint and PcId, and a zero PcId timeout.
            _rpcClientInfo = new(new RpcClientInfo());

            // The updater is registered through WhenActive with the flags controller and hardware
            // provider, which it receives as arguments together with a cancellation token.
            WhenActive(
                _phenotypeModule.FlagsController,
                systemSettingsModule.HardwareProvider)
            .AsyncCall(KeepClientUpdatedAsync);
        }

        /// <summary>
        /// Overwritten by TryGetCredentialsAsync on each non-empty token and read only through the
        /// test interface.
        /// </summary>
        private string _lastUsedAccessToken = "";

        private async Task KeepClientUpdatedAsync(
            IPhenotypeFlagsController phenotypeFlagsController,
            IHardwareProvider hardwareProvider,
            CancellationToken cancellationToken)
        {
            // Set before the handler below creates any client, so channels built afterwards see
            // the native resolver setting.
            if (phenotypeFlagsController.Flags.NetworkFeature.EnableGrpcNativeDnsResolver)
            {
                _log.Info("Setting environment variable for gRPC.Core to use Native DNS resolution.");
                Environment.SetEnvironmentVariable("GRPC_DNS_RESOLVER", "native");
            }

            EventHandler HandleFlagsRefreshed = (_sender, _args) => {
                // Read fresh on every invocation, so a flags refresh also picks up the latest
                // PcId. With no PcId state yet, the client is built with an empty PcId.
                var pcId = _gdsPcIdModule.ObservablePcIdState.TryGetCurrentState(out var pcIdState) ? pcIdState.PcId : "";
                PlayGatewayBattlestarServiceClient client;
                try
                {
                    client = _rpcClientFactory.Create(phenotypeFlagsController, hardwareProvider, pcId);
                }
                catch (Exception exception)
                {
                    // No client can be made from these flags (no usable endpoint): a null client is committed, so
                    // the calls fail at once instead of waiting for one.
                    _log.Error($"Gateway client not created: {exception}");
                    client = null!;
                }
                // Taken after Create so the endpoint matches the client just built, or the failed
                // attempt when Create threw.
                var endpoint = _rpcClientFactory.GetLastUsedEndpoint();
                // Derived from the initial backoff delay flag: for example, 2 seconds gives 2 * 7
                // + 3 = 17 seconds of waiting for a PcId in GetRpcClientWithPcIdAsync.
                var pcIdTimeout = TimeSpan.FromSeconds(phenotypeFlagsController.Flags.GoogleDesktopServicesFeature.PcIdRetrievalExponentialBackoffInitialDelaySeconds * 7 + 3);
                // One commit replaces all four values at once, so readers never mix a new client
                // with an old PcId.
                _rpcClientInfo.Commit(new(client, endpoint, pcId, pcIdTimeout));
            };

            try
            {
                // Subscribed before the loop starts so flag refreshes rebuild the client for as
                // long as the PcId loop runs.
                phenotypeFlagsController.OnFlagsRefreshed += HandleFlagsRefreshed;
                await foreach (var _ in _gdsPcIdModule.ObservablePcIdState.AllChangesAsync(cancellationToken))
                {
                    // Each PcId state yielded triggers the same rebuild as a flags refresh, so the
                    // committed PcId follows the PcId module.
                    HandleFlagsRefreshed(null, null!);
                }
            }
            finally
            {
                // Unsubscribed when the loop ends or is cancelled, so a stopped updater no longer
                // commits clients.
                phenotypeFlagsController.OnFlagsRefreshed -= HandleFlagsRefreshed;
            }
        }

        /// <summary>
        /// Gives the caller the same wait as an RPC method would have before using the client, with
        /// the snapshot itself discarded.
        /// </summary>
        public Task WaitForGrpcEnvironmentSetupAsync(CancellationToken cancellationToken) =>
            _rpcClientInfo.GetCurrentStateAsync(cancellationToken);

        public async Task<List<DynastyGame>?> GetDynastyGamesAsync(IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken = default)
        {
            // The client is fetched outside the try, as in the methods below, so cancellation
            // while waiting for it reaches the caller. A null client fails inside the try and
            // becomes the logged fallback.
            var (client, endpoint, _, _) = await GetRpcClientAsync(cancellationToken);
            try
            {
                var request = new GetDynastyGamesRequest();
                var credentials = await TryGetCredentialsAsync(accessTokenProvider, cancellationToken);
                var response = await client.GetDynastyGamesAsync(request, credentials.WithCancellationToken(cancellationToken));
                // Copies the repeated field into a new list. Any failure returns null, so null
                // means error and an empty list means no games.
                return new List<DynastyGame>(response.DynastyGame);
            }
            catch (Exception exception)
            {
                _log.Error($"GetDynastyGames error for {endpoint}: {exception}");
                return null;
            }
        }

        public async Task<List<GameMetadata>> GetGameMetadataAsync(IEnumerable<string> packageNames, IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken = default)
        {
            var (client, endpoint, _, _) = await GetRpcClientAsync(cancellationToken);
            try
            {
                var request = new GetGameMetadataRequest
                {
                    PackageName = { packageNames },
                };
                var credentials = await TryGetCredentialsAsync(accessTokenProvider, cancellationToken);
                var response = await client.GetGameMetadataAsync(request, credentials.WithCancellationToken(cancellationToken));
                return new List<GameMetadata>(response.GameMetadata);
            }
            catch (Exception exception)
            {
                _log.Error($"GetGameMetadataAsync error for {endpoint}: {exception}");
                // On error, returns an empty list, which callers cannot tell apart from a response
                // with no metadata.
                return new List<GameMetadata>();
            }
        }

        public async Task<List<Notification>> GetNotificationsAsync(GetNotificationsRequest request, IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken = default)
        {
            var (client, endpoint, _, _) = await GetRpcClientAsync(cancellationToken);
            try
            {
                var credentials = await TryGetCredentialsAsync(accessTokenProvider, cancellationToken);
                var response = await client.GetNotificationsAsync(request, credentials.WithCancellationToken(cancellationToken));
                return new List<Notification>(response.Notification);
            }
            catch (Exception exception)
            {
                _log.Error($"GetNotifications error for {endpoint}: {exception}");
                return new List<Notification>();
            }
        }

        public async Task<Notification?> TestFetchCrmNotificationAsync(TestFetchCrmNotificationRequest request, IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken = default)
        {
            var (client, endpoint, _, _) = await GetRpcClientAsync(cancellationToken);
            try
            {
                var credentials = await TryGetCredentialsAsync(accessTokenProvider, cancellationToken);
                // Only the credential fetch observes cancellationToken here; the RPC gets just the
                // credential options.
                var response = await client.TestFetchCrmNotificationAsync(request, options: credentials);
                return new Notification(response.Notification);
            }
            catch (Exception exception)
            {
                _log.Error($"TestFetchCrmNotification error for {endpoint}: {exception}");
                return null;
            }
        }

        public async Task<ProfileInfo> GetProfileInfoAsync(GetProfileInfoRequest request, IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken = default)
        {
            var (client, endpoint, _, _) = await GetRpcClientAsync(cancellationToken);
            try
            {
                var credentials = await TryGetCredentialsAsync(accessTokenProvider, cancellationToken);
                var response = await client.GetProfileInfoAsync(request, credentials.WithCancellationToken(cancellationToken));
                return new ProfileInfo(response.ProfileInfo);
            }
            catch (Exception exception)
            {
                _log.Error($"GetProfileInfo error for {endpoint}: {exception}");
                // On failure, returns an empty ProfileInfo instead of null.
                return new ProfileInfo();
            }
        }

        public async Task<bool> UploadFeedbackAsync(UploadFeedbackRequest request, IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken = default)
        {
            var (client, endpoint, _, _) = await GetRpcClientAsync(cancellationToken);
            try
            {
                var credentials = await TryGetCredentialsAsync(accessTokenProvider, cancellationToken);
                var response = await client.UploadFeedbackAsync(request, credentials.WithCancellationToken(cancellationToken));
                _log.Info($"UploadFeedback: {response}");
                return true;
            }
            catch (Exception exception)
            {
                _log.Error($"UploadFeedback error for {endpoint}: {exception}");
                return false;
            }
        }

        public async Task<bool> UploadAnonymousFeedbackAsync(UploadFeedbackRequest request, CancellationToken cancellationToken = default)
        {
            var (client, endpoint, _, _) = await GetRpcClientAsync(cancellationToken);
            try
            {
                // No token is fetched, so the request goes out without call credentials, carrying
                // only the cancellation token.
                var response = await client.UploadFeedbackAsync(request, cancellationToken: cancellationToken);
                _log.Info($"UploadAnonymousFeedback: {response}");
                return true;
            }
            catch (Exception exception)
            {
                _log.Error($"UploadAnonymousFeedback error for {endpoint}: {exception}");
                return false;
            }
        }

        public async Task PublishPcEventToWaypointAsync(PublishPcEventToWaypointRequest request, IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken = default)
        {
            var (client, endpoint, _, _) = await GetRpcClientAsync(cancellationToken);
            try
            {
                var credentials = await TryGetCredentialsAsync(accessTokenProvider, cancellationToken);
                await client.PublishPcEventToWaypointAsync(request, credentials.WithCancellationToken(cancellationToken));
            }
            catch (Exception exception)
            {
                // Failures are only logged; the caller gets no sign that publishing failed.
                _log.Error($"PublishPcEventToWaypointAsync error for {endpoint}: {exception}");
            }
        }

        public async Task<List<GameControlsData>> GetGameControlsAsync(IEnumerable<GameControlsId> requestData, IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken = default)
        {
            var request = new GetGameControlsRequest
            {
                GameControlsId = { requestData },
            };

            // With no ids, returns an empty list without waiting for a client or a token.
            if (request.GameControlsId.Count == 0)
                return new();

            var (client, endpoint, _, _) = await GetRpcClientAsync(cancellationToken);
            try
            {
                var credentials = await TryGetCredentialsAsync(accessTokenProvider, cancellationToken);
                var response = await client.GetGameControlsAsync(request, credentials.WithCancellationToken(cancellationToken));
                return new List<GameControlsData>(response.GameControlsData);
            }
            catch (Exception exception)
            {
                _log.Error($"GetGameControls error for {endpoint}: {exception}");
                return new();
            }
        }

        public async Task<bool> UploadGameControlsAsync(UploadGameControlsRequest request, IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken = default)
        {
            var (client, endpoint, _, _) = await GetRpcClientAsync(cancellationToken);
            try
            {
                var credentials = await TryGetCredentialsAsync(accessTokenProvider, cancellationToken);
                await client.UploadGameControlsAsync(request, credentials.WithCancellationToken(cancellationToken));
                _log.Info($"UploadGameControls successful for {endpoint}");
                return true;
            }
            catch (Exception exception)
            {
                _log.Error($"UploadGameControls error for {endpoint}: {exception}");
                return false;
            }
        }

        public async Task<string?> GetNaviIceConfigAsync(IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken)
        {
            var request = new GetNaviIceConfigRequest();
            var (client, endpoint, _, _) = await GetRpcClientAsync(cancellationToken);
            try
            {
                var credentials = await TryGetCredentialsAsync(accessTokenProvider, cancellationToken);
                var response = await client.GetNaviIceConfigAsync(request, credentials.WithCancellationToken(cancellationToken));
                return response.IceConfig;
            }
            catch (Exception exception)
            {
                _log.Error($"GetNaviIceConfig error for {endpoint}: {exception}");
                // On failure, returns this fixed text instead of null, so callers receive a
                // non-null string.
                return "Ice config error";
            }
        }

        public async Task<string?> InitiateNaviConnectionAsync(InitiateNaviConnectionRequest request, IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken)
        {
            var (client, endpoint, _, _) = await GetRpcClientAsync(cancellationToken);
            try
            {
                var credentials = await TryGetCredentialsAsync(accessTokenProvider, cancellationToken);
                var response = await client.InitiateNaviConnectionAsync(request, credentials.WithCancellationToken(cancellationToken));
                return response.SdpAnswer;
            }
            catch (Exception exception)
            {
                _log.Error($"InitiateNaviConnection error for {endpoint}: {exception}");
                // As above, a fixed text replaces the answer on failure.
                return "sdp answer error";
            }
        }

        public async Task<bool> PerformContentSyncForPcAsync(ContentSyncForPcRequest request, IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken)
        {
            var (client, endpoint, _, _) = await GetRpcClientWithPcIdAsync(cancellationToken);
            // A null client here means the PcId wait timed out, or, when a PcId was present, that
            // the factory failed.
            if (client == null)
            {
                _log.Error($"PerformContentSyncForPc timed out waiting for PcId");
                return false;
            }
            try
            {
                var credentials = await TryGetCredentialsAsync(accessTokenProvider, cancellationToken);
                await client.PerformContentSyncForPcAsync(request, credentials.WithCancellationToken(cancellationToken));
                _log.Info($"PerformContentSyncForPc successful for {endpoint}");
                return true;
            }
            catch (Exception exception)
            {
                // Cancellation by the caller surfaces as OperationCanceledException. Any other
                // error is logged and rethrown unchanged, unlike the swallowing methods above.
                cancellationToken.ThrowIfCancellationRequested();
                _log.Error($"PerformContentSyncForPc error for {endpoint}: {exception}");
                throw;
            }
        }

        public async Task<ReferrerInfo?> FetchReferrerAsync(FetchReferrerRequest request, IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken = default)
        {
            var (client, endpoint, _, _) = await GetRpcClientAsync(cancellationToken);
            try
            {
                var credentials = await TryGetCredentialsAsync(accessTokenProvider, cancellationToken);
                var response = await client.FetchReferrerAsync(request, credentials.WithCancellationToken(cancellationToken));
                return response?.ReferrerInfo;
            }
            catch (Exception exception)
            {
                _log.Error($"FetchReferrerAsync error for {endpoint}: {exception}");
                return null;
            }
        }

        public async Task<WpkDeliveryInfo?> GetWpkDeliveryInfoAsync(string packageName, IAccessTokenProvider accessTokenProvider, WpkDeliveryParameters? wpkDeliveryParameters = null, CancellationToken cancellationToken = default)
        {
            var request = new GetWpkDeliveryRequest
            {
                WpkDeliveryRequestItem =
                {
                    new WpkDeliveryRequestItem
                    {
                        PackageName = packageName,
                        WpkDeliveryParameters = wpkDeliveryParameters,
                    }
                }
            };

            // The request is logged before waiting for the client, so it appears even if that wait
            // is cancelled.
            _log.Info($"Sending GetWpkDeliveryRequest {request}");

            var rpcClientInfo = await GetRpcClientAsync(cancellationToken);
            var client = rpcClientInfo.Client;
            var endpoint = rpcClientInfo.Endpoint;

            try
            {
                var credentials = await TryGetCredentialsAsync(accessTokenProvider, cancellationToken);

                {
                    // The deadline is read from the current flags on every call. A missing feature
                    // or zero value means no deadline; for example, 5000 gives UtcNow plus 5
                    // seconds.
                    var deadlineMs = await WhenActive(_phenotypeModule.FlagsController).BlockingReturn(
                        c => c.Flags.PmiClientFeature?.GetWpkDeliveryRpcTimeoutMs ?? 0);
                    if (deadlineMs > 0)
                    {
                        // The deadline is computed after the token fetch, so time spent getting
                        // credentials does not count against it.
                        credentials = credentials.WithDeadline(DateTime.UtcNow.AddMilliseconds(deadlineMs));
                    }
                }

                var response = await client.GetWpkDeliveryAsync(
                    request: request,
                    options: credentials.WithCancellationToken(cancellationToken));

                return ConvertToWpkDeliveryInfo(response);
            }
            catch (RpcException exception)
            {
                // RPC status errors, including a deadline exceeded from the option above, become
                // an error info carrying the status code, without logging.
                return WpkDeliveryInfo.CreateForRpcError(exception.StatusCode);
            }
            catch (Exception exception)
            {
                _log.Error($"GetWpkDetailsAsync error for {endpoint}: {exception}");
                // Also catches the NotImplementedException from ConvertToWpkDeliveryInfo and the
                // null-client failure, both logged and returned as null.
                return default;
            }
        }

        public async Task BackupEncryptionKeyOrThrowAsync(
            BackupEncryptionKeyRequest request,
            IAccessTokenProvider accessTokenProvider,
            CancellationToken cancellationToken = default)
        {
            // These encryption-key methods have no try: the timeout becomes
            // PcIdUnavailableException, and token or RPC failures propagate to the caller.
            var (client, _, _, _) = await GetRpcClientWithPcIdAsync(cancellationToken);
            if (client == null)
            {
                _log.Error($"BackupEncryptionKeyOrThrowAsync timed out waiting for PcId.");
                throw new PcIdUnavailableException();
            }

            var credentials = await TryGetCredentialsAsync(accessTokenProvider, cancellationToken);
            await client.BackupEncryptionKeyAsync(request, credentials.WithCancellationToken(cancellationToken));
            return;
        }

        public async Task<byte[]?> GetEncryptionKeyOrThrowAsync(GetEncryptionKeyRequest request, IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken = default)
        {
            var (client, _, _, _) = await GetRpcClientWithPcIdAsync(cancellationToken);
            if (client == null)
            {
                _log.Error($"GetEncryptionKeyOrThrowAsync timed out waiting for PcId.");
                throw new PcIdUnavailableException();
            }

            var credentials = await TryGetCredentialsAsync(accessTokenProvider, cancellationToken);
            var response = await client.GetEncryptionKeyAsync(request, credentials.WithCancellationToken(cancellationToken));
            // Returns the key bytes copied out of the response's byte-string field.
            return response?.EncryptionKey.ToByteArray();
        }

        public async Task<bool> DeleteEncryptionKeyOrThrowAsync(DeleteEncryptionKeyRequest request, IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken = default)
        {
            var (client, _, _, _) = await GetRpcClientWithPcIdAsync(cancellationToken);
            if (client == null)
            {
                _log.Error($"DeleteEncryptionKeyOrThrowAsync timed out waiting for PcId.");
                throw new PcIdUnavailableException();
            }

            var credentials = await TryGetCredentialsAsync(accessTokenProvider, cancellationToken);
            await client.DeleteEncryptionKeyAsync(request, credentials.WithCancellationToken(cancellationToken));

            // Returning true only confirms the RPC completed; failures throw instead of returning
            // false.
            return true;
        }

        private Task<RpcClientInfo> GetRpcClientAsync(CancellationToken cancellationToken) =>
            _rpcClientInfo.GetCurrentStateAsync(cancellationToken);

        /// <summary>
        /// Returns the current snapshot at once when it has a PcId. Otherwise it watches later
        /// commits until one carries a PcId, bounded by the PcIdTimeout of the snapshot seen on
        /// entry.
        /// </summary>
        private async Task<RpcClientInfo> GetRpcClientWithPcIdAsync(CancellationToken cancellationToken)
        {
            var rpcClientInfo = await GetRpcClientAsync(cancellationToken);
            if (!String.IsNullOrEmpty(rpcClientInfo.PcId))
                return rpcClientInfo;

            // The linked source cancels when the caller cancels or when the PcId timeout elapses
            // through _delayer.
            using var cts = cancellationToken.CreateLinkedCancellationTokenSource();
            cts.CancelAfterAsync(_delayer, rpcClientInfo.PcIdTimeout);

            try
            {
                // The first committed state with a non-empty PcId is returned, client included, so
                // the caller uses the client built for that PcId.
                await foreach (var (_, state) in _rpcClientInfo.AllChangesAsync(cts.Token))
                {
                    if (!String.IsNullOrEmpty(state.PcId))
                    {
                        return state;
                    }
                }
            }
            catch when (!cancellationToken.IsCancellationRequested)
            {
                // timed out
                return default;
            }

            // Reached only when the change stream ends without a PcId. Caller cancellation throws;
            // otherwise default, with a null client, is returned.
            cancellationToken.ThrowIfCancellationRequested();
            return default;
        }

        private static WpkDeliveryInfo? ConvertToWpkDeliveryInfo(GetWpkDeliveryResponse? response)
        {
            // Only the first response item is read, which matches the single item each request
            // sends.
            var wpkDeliveryResponseItem = response?.WpkDeliveryResponseItem.FirstOrDefault();

            // A failure item is checked before success, so an item carrying a failure is reported
            // as a server error.
            if (wpkDeliveryResponseItem?.WpkDeliveryFailure is { } wpkDeliveryFailure)
            {
                _log.Error($"WPK delivery failed with reason: {wpkDeliveryFailure.FailureReason}");
                return WpkDeliveryInfo.CreateForWpkServerError(wpkDeliveryFailure);
            }

            if (wpkDeliveryResponseItem?.WpkDeliverySuccess is not { } successResponse)
            {
                _log.Error($"WpkDeliverySuccess is null in the response.");
                return default;
            }

            // A PMI artifact takes precedence over a DMI artifact when both are present.
            if (successResponse.PmiArtifact is { } pmiArtifact)
            {
                return WpkDeliveryInfo.CreatePmi(pmiArtifact);
            }

            if (successResponse.DmiArtifact is { } nonPmiArtifact)
            {
                return WpkDeliveryInfo.CreateDmi(nonPmiArtifact);
            }

            // Thrown when a success item has neither artifact. The caller's general catch turns it
            // into a logged null.
            throw new NotImplementedException("Unknown WpkArtifact case received.");
        }

        private async Task<CallOptions> TryGetCredentialsAsync(IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken)
        {
            // Limits the token fetch to four seconds, linked to the caller's token, independently
            // of the RPC that follows.
            using var cts = cancellationToken.CreateLinkedCancellationTokenSource();
            cts.CancelAfterAsync(_delayer, _getCredentialsTimeout);
            var accessToken = await accessTokenProvider.TryGetAccessTokenAsync(cts.Token);
            // An empty or null token leads to plain call options with no credentials, so the RPC
            // is sent unauthenticated rather than failing here.
            if (!String.IsNullOrEmpty(accessToken))
            {
                _lastUsedAccessToken = accessToken;
                return new CallOptions().WithCredentials(GoogleGrpcCredentials.FromAccessToken(accessToken));
            }
            else
            {
                return new CallOptions();
            }
        }
    }
}

// Part of the remote servers' stand-in (see Program.cs): the gateway's RPCs that the program calls
// (GatewayClientModule). The caller's account is the one its bearer access token was issued to by the stand-in's
// OAuth endpoints; its PC id comes from the client context header the program sends with every call.
using System.Collections.Concurrent;
using Google.Hpe.Shared.V1;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using Google.Protobuf;
using Grpc.Core;

namespace Google.Hpe.Stubs.RemoteServers;

public sealed class GatewayService : PlayGatewayBattlestarService.PlayGatewayBattlestarServiceBase
{
    private const string ClientContextHeader = "x-goog-ext-389891630-bin";

    // Kept for the stand-in's whole run, whichever call made the service.
    private static readonly ConcurrentDictionary<(string PcId, EncryptionKeyType KeyType), ByteString> EncryptionKeys = new();
    private static readonly ConcurrentDictionary<(string PackageName, InputIdentifier? Id), InputMap> GameControls = new();

    private readonly Offers _offers;
    private readonly OAuthServer _oauth;
    private readonly Store _store;

    public GatewayService(Offers offers, OAuthServer oauth, Store store)
    {
        _offers = offers;
        _oauth = oauth;
        _store = store;
    }

    public override Task<GetDynastyGamesResponse> GetDynastyGames(GetDynastyGamesRequest request, ServerCallContext context) =>
        Task.FromResult(new GetDynastyGamesResponse { DynastyGame = { _offers.Games.Select(g => g.DynastyGame) } });

    public override Task<GetGameMetadataResponse> GetGameMetadata(GetGameMetadataRequest request, ServerCallContext context) =>
        Task.FromResult(new GetGameMetadataResponse
        {
            GameMetadata = { request.PackageName.Select(_offers.FindGame).OfType<Offers.Game>().Select(g => g.Metadata) },
        });

    /// <summary>The notifications whose category the user has enabled.</summary>
    public override Task<GetNotificationsResponse> GetNotifications(GetNotificationsRequest request, ServerCallContext context) =>
        Task.FromResult(new GetNotificationsResponse
        {
            Notification =
            {
                _offers.Notifications.Where(n =>
                    request.UserState?.EnabledNotificationCategory.Contains(n.Metadata?.Category ?? default) ?? false),
            },
        });

    public override Task<TestFetchCrmNotificationResponse> TestFetchCrmNotification(TestFetchCrmNotificationRequest request,
        ServerCallContext context) =>
        _offers.Notifications.FirstOrDefault(n => n.Analytics?.CampaignId == request.CrmCampaignId.ToString()) is { } found
            ? Task.FromResult(new TestFetchCrmNotificationResponse { Notification = found })
            : throw new RpcException(new Status(StatusCode.NotFound, $"no campaign {request.CrmCampaignId}"));

    public override Task<GetProfileInfoResponse> GetProfileInfo(GetProfileInfoRequest request, ServerCallContext context)
    {
        var email = Account(context);
        return Task.FromResult(new GetProfileInfoResponse
        {
            ProfileInfo = new ProfileInfo { GamerTag = email.Split('@')[0], AvatarImageUrl = _offers.AvatarImageUrl },
        });
    }

    public override Task<UploadFeedbackResponse> UploadFeedback(UploadFeedbackRequest request, ServerCallContext context)
    {
        // Kept under the account that sent it, or as anonymous feedback.
        _store.Keep(Path.Combine("feedback", FindAccount(context) ?? "anonymous"), ".pb", request.ToByteArray());
        return Task.FromResult(new UploadFeedbackResponse());
    }

    public override Task<PublishPcEventToWaypointResponse> PublishPcEventToWaypoint(PublishPcEventToWaypointRequest request,
        ServerCallContext context)
    {
        _store.Keep("waypoint-events", ".pb", request.ToByteArray());
        return Task.FromResult(new PublishPcEventToWaypointResponse());
    }

    /// <summary>The controls uploaded for each id asked for; an id without its identifier matches every upload of its package.</summary>
    public override Task<GetGameControlsResponse> GetGameControls(GetGameControlsRequest request, ServerCallContext context) =>
        Task.FromResult(new GetGameControlsResponse
        {
            GameControlsData =
            {
                request.GameControlsId.SelectMany(id => GameControls
                    .Where(c => c.Key.PackageName == id.PackageName && (id.InputIdentifier == null || id.InputIdentifier.Equals(c.Key.Id)))
                    .Select(c => new GameControlsData { PackageName = id.PackageName, InputMap = c.Value })),
            },
        });

    public override Task<UploadGameControlsResponse> UploadGameControls(UploadGameControlsRequest request, ServerCallContext context)
    {
        GameControls[(request.PackageName, request.InputMap?.InputMapId)] = request.InputMap ?? new InputMap();
        return Task.FromResult(new UploadGameControlsResponse());
    }

    public override Task<GetNaviIceConfigResponse> GetNaviIceConfig(GetNaviIceConfigRequest request, ServerCallContext context) =>
        Task.FromResult(new GetNaviIceConfigResponse { IceConfig = _offers.NaviIceConfig });

    /// <summary>The stand-in holds no WebRTC peer to answer an offer with.</summary>
    public override Task<InitiateNaviConnectionResponse> InitiateNaviConnection(InitiateNaviConnectionRequest request,
        ServerCallContext context) =>
        throw new RpcException(new Status(StatusCode.Unimplemented, "the stand-in has no Navi peer"));

    /// <summary>Keeps each reported sync of delivery states under the account that sent it.</summary>
    public override Task<ContentSyncForPcResponse> PerformContentSyncForPc(ContentSyncForPcRequest request, ServerCallContext context)
    {
        _store.Keep(Path.Combine("content-syncs", Account(context)), ".pb", request.ToByteArray());
        return Task.FromResult(new ContentSyncForPcResponse());
    }

    public override Task<FetchReferrerResponse> FetchReferrer(FetchReferrerRequest request, ServerCallContext context) =>
        _offers.FindGame(request.GameInstallReferrer?.PackageName ?? "")?.Referrer is { } referrer
            ? Task.FromResult(new FetchReferrerResponse { ReferrerInfo = new ReferrerInfo { Referrer = referrer } })
            : throw new RpcException(new Status(StatusCode.NotFound, "no referrer for the package"));

    /// <summary>A game with a WPK file of its own is delivered as that file, served by the stand-in; any other fails.</summary>
    public override Task<GetWpkDeliveryResponse> GetWpkDelivery(GetWpkDeliveryRequest request, ServerCallContext context) =>
        Task.FromResult(new GetWpkDeliveryResponse
        {
            WpkDeliveryResponseItem =
            {
                request.WpkDeliveryRequestItem.Select(item => _offers.FindGame(item.PackageName)?.WpkFile is { } file
                    && _offers.File(file) != null
                    ? new WpkDeliveryResponseItem
                    {
                        WpkDeliverySuccess = new WpkDeliverySuccess
                        {
                            PmiArtifact = new PmiArtifact { DownloadUrl = $"{_offers.HttpBaseUrl}/files/{file}" },
                        },
                    }
                    : new WpkDeliveryResponseItem { WpkDeliveryFailure = new WpkDeliveryFailure() }),
            },
        });

    public override Task<BackupEncryptionKeyResponse> BackupEncryptionKey(BackupEncryptionKeyRequest request, ServerCallContext context)
    {
        EncryptionKeys[(PcId(context), request.KeyType)] = request.EncryptionKey;
        return Task.FromResult(new BackupEncryptionKeyResponse());
    }

    public override Task<GetEncryptionKeyResponse> GetEncryptionKey(GetEncryptionKeyRequest request, ServerCallContext context) =>
        EncryptionKeys.TryGetValue((PcId(context), request.KeyType), out var key)
            ? Task.FromResult(new GetEncryptionKeyResponse { EncryptionKey = key })
            : throw new RpcException(new Status(StatusCode.NotFound, "no key backed up for this PC"));

    public override Task<DeleteEncryptionKeyResponse> DeleteEncryptionKey(DeleteEncryptionKeyRequest request, ServerCallContext context) =>
        EncryptionKeys.TryRemove((PcId(context), request.KeyType), out _)
            ? Task.FromResult(new DeleteEncryptionKeyResponse())
            : throw new RpcException(new Status(StatusCode.NotFound, "no key backed up for this PC"));

    /// <summary>The account of the call's bearer token.</summary>
    private string Account(ServerCallContext context) =>
        FindAccount(context) ?? throw new RpcException(new Status(StatusCode.Unauthenticated, "no valid access token"));

    private string? FindAccount(ServerCallContext context)
    {
        var authorization = context.RequestHeaders.GetValue("authorization");
        const string bearer = "Bearer ";
        return _oauth.FindAccount(authorization?.StartsWith(bearer, StringComparison.Ordinal) == true ? authorization[bearer.Length..] : null);
    }

    /// <summary>The PC id of the client context header.</summary>
    private static string PcId(ServerCallContext context)
    {
        var header = context.RequestHeaders.GetValueBytes(ClientContextHeader);
        var pcId = header == null ? "" : BattlestarClientContext.Parser.ParseFrom(header).PcId;
        return pcId.Length > 0 ? pcId : throw new RpcException(new Status(StatusCode.FailedPrecondition, "the call names no PC id"));
    }
}

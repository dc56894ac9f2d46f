using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Service.Accounts;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;

namespace Google.Play.Games.Service.GatewayClient.Api
{
    /// <summary>
    /// The client of the Play gateway's Battlestar service. The endpoint comes from the flags; each
    /// call is made with the access token of the given account, if it has one. Unless a method
    /// says "OrThrow", a failed call is logged and answered with an empty result.
    /// </summary>
    public interface IGatewayClientModule
    {
        /// <summary>
        /// Completes once the first gateway client has been built (and the gRPC environment set
        /// up for it).
        /// </summary>
        Task WaitForGrpcEnvironmentSetupAsync(CancellationToken cancellationToken);

        /// <summary>The PC games the account can install, or null when the call failed.</summary>
        Task<List<DynastyGame>?> GetDynastyGamesAsync(IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken = default);

        /// <summary>Store metadata of the given packages; empty when the call failed.</summary>
        Task<List<GameMetadata>> GetGameMetadataAsync(IEnumerable<string> packageNames, IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken = default);

        /// <summary>The server notifications for the account; empty when the call failed.</summary>
        Task<List<Notification>> GetNotificationsAsync(GetNotificationsRequest request, IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken = default);

        /// <summary>One CRM campaign's notification, for testing it; null when the call failed.</summary>
        Task<Notification?> TestFetchCrmNotificationAsync(TestFetchCrmNotificationRequest request, IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken = default);

        /// <summary>The account's gamer profile; an empty profile when the call failed.</summary>
        Task<ProfileInfo> GetProfileInfoAsync(GetProfileInfoRequest request, IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken = default);

        /// <summary>Tells the store that a PC event (such as an install) happened for the account; failures are logged.</summary>
        Task PublishPcEventToWaypointAsync(PublishPcEventToWaypointRequest request, IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken = default);

        /// <summary>Uploads feedback on the account's behalf; false when it failed.</summary>
        Task<bool> UploadFeedbackAsync(UploadFeedbackRequest request, IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken = default);

        /// <summary>Uploads feedback with no account; false when it failed.</summary>
        Task<bool> UploadAnonymousFeedbackAsync(UploadFeedbackRequest request, CancellationToken cancellationToken = default);

        /// <summary>The saved game controls of the given games; empty when the call failed.</summary>
        Task<List<GameControlsData>> GetGameControlsAsync(IEnumerable<GameControlsId> requestData, IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken = default);

        /// <summary>Saves a game's controls on the server; false when it failed.</summary>
        Task<bool> UploadGameControlsAsync(UploadGameControlsRequest request, IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken = default);

        /// <summary>
        /// Tells the server which PC games are installed. Waits for the PC id (false when it does
        /// not come); a failed call is thrown.
        /// </summary>
        Task<bool> PerformContentSyncForPcAsync(ContentSyncForPcRequest request, IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken);

        /// <summary>The install referrer of a game; null when the call failed.</summary>
        Task<ReferrerInfo?> FetchReferrerAsync(FetchReferrerRequest request, IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken = default);

        /// <summary>Where the given game's WPK is delivered from; null when the call failed.</summary>
        Task<WpkDeliveryInfo?> GetWpkDeliveryInfoAsync(string packageName, IAccessTokenProvider accessTokenProvider, WpkDeliveryParameters? wpkDeliveryParameters = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Backs up an encryption key on the server. Throws <see cref="PcIdUnavailableException"/>
        /// when the PC id does not come, and the gRPC error when the call fails.
        /// </summary>
        Task BackupEncryptionKeyOrThrowAsync(BackupEncryptionKeyRequest request, IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken = default);

        /// <summary>
        /// The encryption key backed up on the server. Throws as
        /// <see cref="BackupEncryptionKeyOrThrowAsync"/> does.
        /// </summary>
        Task<byte[]?> GetEncryptionKeyOrThrowAsync(GetEncryptionKeyRequest request, IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken = default);

        /// <summary>
        /// Deletes the encryption key backed up on the server. Throws as
        /// <see cref="BackupEncryptionKeyOrThrowAsync"/> does.
        /// </summary>
        Task<bool> DeleteEncryptionKeyOrThrowAsync(DeleteEncryptionKeyRequest request, IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken = default);
    }
}

using System.Threading;
using System.Threading.Tasks;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;

namespace Google.Hpe.Service.Accounts;

/// <summary>
/// An account while it is authenticated and onboarded: its access token and the calls made on its
/// behalf.
/// </summary>
public interface IAuthenticatedAccountController : IAccessTokenProvider
{
    string Email { get; }

    IRecorderLogger RecorderLogger { get; }

    /// <summary>
    /// The account's id at the external identity service; completes with the first non-empty id.
    /// </summary>
    Task<string> AccountId { get; }

    IAsyncObservable<string> ObservableAccessToken { get; }

    /// <summary>
    /// Exchanges the account's refresh token for an Android auth code; "" on failure.
    /// </summary>
    Task<string> GetAndroidAuthCodeAsync(string deviceId, CancellationToken cancellationToken);
}

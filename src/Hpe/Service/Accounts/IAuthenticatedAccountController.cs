using System.Threading;
using System.Threading.Tasks;

namespace Google.Hpe.Service.Accounts;

/// <summary>
/// An account while it is authenticated and onboarded: its access token and the calls made on its
/// behalf. It is the account's controller too (the account scope is both).
/// </summary>
public interface IAuthenticatedAccountController : IAccountController, IAccessTokenProvider
{
    /// <summary>
    /// The account's id at the external identity service; completes with the first non-empty id.
    /// </summary>
    Task<string> AccountId { get; }

    /// <summary>
    /// Exchanges the account's refresh token for an Android auth code; "" on failure.
    /// </summary>
    Task<string> GetAndroidAuthCodeAsync(string deviceId, CancellationToken cancellationToken);
}

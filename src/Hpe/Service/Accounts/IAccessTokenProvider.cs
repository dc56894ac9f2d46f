using System.Threading;
using System.Threading.Tasks;

namespace Google.Hpe.Service.Accounts;

/// <summary>
/// Gives an account's access token to the calls made on the account's behalf.
/// </summary>
public interface IAccessTokenProvider
{
    /// <summary>
    /// Waits for the account's access token.
    /// </summary>
    /// <returns>The access token, or an empty string when the account has none.</returns>
    ValueTask<string> TryGetAccessTokenAsync(CancellationToken cancellationToken);
}

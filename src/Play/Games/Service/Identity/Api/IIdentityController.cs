using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Play.Games.Service.Identity.Api;

/// <summary>
/// Requests to the external accounts manager. Each throws <see cref="IdentityException"/> when the
/// manager refuses or fails it.
/// </summary>
public interface IIdentityController
{
    /// <summary>
    /// The accounts the manager holds.
    /// </summary>
    Task<List<IdentityAccount>> ListAccountsAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Adds an account signed in elsewhere, by its refresh token; returns the account's id.
    /// </summary>
    Task<string> AddExternalAccountAsync(string refreshToken, CancellationToken cancellationToken);

    /// <summary>
    /// Removes the account with the given id.
    /// </summary>
    Task RemoveAccountAsync(string accountId, CancellationToken cancellationToken);

    /// <summary>
    /// Makes the account with the given id the default one.
    /// </summary>
    Task SetDefaultAccountAsync(string accountId, CancellationToken cancellationToken);
}

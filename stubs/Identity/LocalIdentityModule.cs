// Stand-in for the desktop identity service (the external accounts manager that keeps the accounts
// the service signs in with, reached over its own client library), which can't be had here. Its
// controller is active and keeps the accounts in memory for the life of the process: an account added
// by its refresh token gets a new id, kept while the account is held (adding the same token again
// answers the same id); removal and the default account act on held ids, and an unknown id fails with
// IdentityException (EM_ERROR_NOT_FOUND), an empty token with EM_ERROR_INVALID_ARGUMENT. The service
// would read the account's email from the token; the stand-in can't, so its accounts have no email.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Play.Games.Service.Identity.Api;

namespace Google.Play.Games.Service.Identity;

/// <summary>
/// An <see cref="IIdentityModule"/> whose identity service keeps its accounts in this process.
/// </summary>
public sealed class LocalIdentityModule : Module<Runnable>, IIdentityModule
{
    public LocalIdentityModule()
    {
        IdentityController = WhenActive().JustProvide<IIdentityController>(new LocalIdentityController());
    }

    /// <inheritdoc />
    public Scoped<IIdentityController> IdentityController { get; }

    /// <summary>
    /// Holds the accounts added to it, by their refresh tokens.
    /// </summary>
    internal sealed class LocalIdentityController : IIdentityController
    {
        private readonly object _lock = new();
        private readonly Dictionary<string, string> _accountIdsByRefreshToken = new();

        public Task<List<IdentityAccount>> ListAccountsAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            lock (_lock)
            {
                return Task.FromResult(_accountIdsByRefreshToken.Values
                    .Select(accountId => new IdentityAccount { AccountId = accountId }).ToList());
            }
        }

        public Task<string> AddExternalAccountAsync(string refreshToken, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (string.IsNullOrEmpty(refreshToken))
            {
                throw new IdentityException(IdentityErrorCode.EM_ERROR_INVALID_ARGUMENT, "No refresh token.");
            }

            lock (_lock)
            {
                if (!_accountIdsByRefreshToken.TryGetValue(refreshToken, out var accountId))
                {
                    accountId = Guid.NewGuid().ToString("N");
                    _accountIdsByRefreshToken[refreshToken] = accountId;
                }

                return Task.FromResult(accountId);
            }
        }

        public Task RemoveAccountAsync(string accountId, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            lock (_lock)
            {
                var refreshToken = FindRefreshToken(accountId);
                _accountIdsByRefreshToken.Remove(refreshToken);
            }

            return Task.CompletedTask;
        }

        public Task SetDefaultAccountAsync(string accountId, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            lock (_lock)
            {
                FindRefreshToken(accountId);
            }

            return Task.CompletedTask;
        }

        private string FindRefreshToken(string accountId) =>
            _accountIdsByRefreshToken.FirstOrDefault(entry => entry.Value == accountId).Key
            ?? throw new IdentityException(IdentityErrorCode.EM_ERROR_NOT_FOUND, $"No account {accountId}.");
    }
}

// Stand-in for the desktop identity service (the external accounts manager that keeps the accounts
// the service signs in with, reached over its own client library), which can't be had here. Its
// controller is active, and every request fails with IdentityException (EM_ERROR_UNAVAILABLE), the
// failure the callers handle: the accounts sync and the account monitors log it and leave their
// state as it is.
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Play.Games.Service.Identity.Api;

namespace Google.Play.Games.Service.Identity;

/// <summary>
/// An <see cref="IIdentityModule"/> whose identity service is unavailable.
/// </summary>
public sealed class UnavailableIdentityModule : Module<Runnable>, IIdentityModule
{
    public UnavailableIdentityModule()
    {
        IdentityController = WhenActive().JustProvide<IIdentityController>(new UnavailableIdentityController());
    }

    /// <inheritdoc />
    public Scoped<IIdentityController> IdentityController { get; }

    /// <summary>
    /// Fails every request as the unreachable identity service does.
    /// </summary>
    internal sealed class UnavailableIdentityController : IIdentityController
    {
        public Task<List<IdentityAccount>> ListAccountsAsync(CancellationToken cancellationToken) =>
            Task.FromException<List<IdentityAccount>>(Unavailable());

        public Task<string> AddExternalAccountAsync(string refreshToken, CancellationToken cancellationToken) =>
            Task.FromException<string>(Unavailable());

        public Task RemoveAccountAsync(string accountId, CancellationToken cancellationToken) =>
            Task.FromException(Unavailable());

        public Task SetDefaultAccountAsync(string accountId, CancellationToken cancellationToken) =>
            Task.FromException(Unavailable());

        private static IdentityException Unavailable() =>
            new(IdentityErrorCode.EM_ERROR_UNAVAILABLE, "The identity service is not available.");
    }
}

// Stand-in for the session token service (the sign-in server that issues the token a PC game or its
// installer is started with), which can't be had here. Every request answers with no token and
// LaunchFailure, the answer the callers handle: the installer is started without a token and the
// failure is logged.
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;

namespace Google.Play.Games.Service.PcGameLibrary.Api.Session;

/// <summary>
/// An <see cref="ISessionTokenResolver"/> whose token service is unavailable; it lives in the account's scope.
/// </summary>
public sealed class UnavailableSessionTokenResolver : ScopeHosted, ISessionTokenResolver
{
    private UnavailableSessionTokenResolver(IScope accountScope)
        : base(accountScope)
    {
    }

    /// <inheritdoc />
    public Task<SessionTokenResponse> GetSessionTokenAsync() =>
        Task.FromResult(new SessionTokenResponse(string.Empty, LaunchGameResult.LaunchFailure));

    /// <summary>Creates resolvers bound to the account's scope.</summary>
    public sealed class Factory : ISessionTokenResolver.IFactory
    {
        /// <inheritdoc />
        public ISessionTokenResolver Create(
            Scoped<IAccountController> accountScope, string packageName, SessionTokenSource source) =>
            new UnavailableSessionTokenResolver(accountScope);
    }
}

// Stand-in for the session token service (the sign-in server that issues the token a PC game or its
// installer is started with), which can't be had here. Each request answers a new random token with
// Success, so the installer is started with it (--g_session_token); nothing checks the token.
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;

namespace Google.Play.Games.Service.PcGameLibrary.Api.Session;

/// <summary>
/// An <see cref="ISessionTokenResolver"/> that issues its own tokens; it lives in the account's scope.
/// </summary>
public sealed class LocalSessionTokenResolver : ScopeHosted, ISessionTokenResolver
{
    private LocalSessionTokenResolver(IScope accountScope)
        : base(accountScope)
    {
    }

    /// <inheritdoc />
    public Task<SessionTokenResponse> GetSessionTokenAsync() =>
        Task.FromResult(new SessionTokenResponse(Convert.ToHexString(RandomNumberGenerator.GetBytes(32)),
            LaunchGameResult.Success));

    /// <summary>Creates resolvers bound to the account's scope.</summary>
    public sealed class Factory : ISessionTokenResolver.IFactory
    {
        /// <inheritdoc />
        public ISessionTokenResolver Create(
            Scoped<IAccountController> accountScope, string packageName, SessionTokenSource source) =>
            new LocalSessionTokenResolver(accountScope);
    }
}

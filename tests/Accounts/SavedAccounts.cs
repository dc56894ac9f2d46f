using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.Accounts.Storage;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using Google.Play.Games.Service.GatewayClient.Api;
using Stand = Google.Hpe.Service.Tests.AppSession.AppSessionTests.Stand;

namespace Google.Hpe.Service.Tests.Accounts;

/// <summary>
/// Accounts signed in and onboarded on an earlier run, kept in the container's accounts storage as the accounts module
/// keeps them, so that the module restores them when it is made; the first is the foreground account.
/// </summary>
internal static class SavedAccounts
{
    public static Task SaveAsync(BssServiceProvider provider, params string[] emails)
    {
        var state = new PersistedAccountsState { ForegroundAccountEmail = emails[0] };
        foreach (var email in emails)
        {
            state.Accounts.Add(email, new PersistedAccountsState.Types.EncryptedAccount
                { Email = email, RefreshToken = "refresh-" + email, IsOnboarded = true, IsAuthenticated = true });
        }
        return provider.GetService<AccountsStorage>().SaveStateAsync(state);
    }

    /// <summary>
    /// The gateway as a signed-in account's instance and libraries ask it at start: a profile, and a PC catalog of one
    /// game; then <paramref name="members"/>.
    /// </summary>
    public static IGatewayClientModule Gateway(params (string Name, Func<object?[], object?> Answer)[] members) =>
        Stand.Of<IGatewayClientModule>(members.Concat(new (string, Func<object?[], object?>)[]
        {
            ("GetProfileInfoAsync", _ => Task.FromResult(new ProfileInfo())),
            ("GetDynastyGamesAsync", _ => Task.FromResult<List<DynastyGame>?>(
                new() { new DynastyGame { PackageName = "com.catalog.game" } })),
        }).ToArray());
}

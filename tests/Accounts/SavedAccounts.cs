using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.Accounts.Storage;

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
}

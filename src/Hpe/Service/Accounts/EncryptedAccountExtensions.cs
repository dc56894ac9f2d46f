namespace Google.Hpe.Service.Accounts;

/// <summary>
/// Turns the stored form of an account into the form observers see.
/// </summary>
public static class EncryptedAccountExtensions
{
    /// <summary>
    /// The published account: its email and onboarding and authentication flags, no tokens.
    /// </summary>
    public static AccountsState.Types.Account ToPublishedAccount(
        this PersistedAccountsState.Types.EncryptedAccount account) =>
        new()
        {
            Email = account.Email,
            IsOnboarded = account.IsOnboarded,
            IsAuthenticated = !string.IsNullOrEmpty(account.RefreshToken),
        };
}

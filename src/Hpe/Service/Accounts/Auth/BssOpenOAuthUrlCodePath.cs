namespace Google.Hpe.Service.Accounts.Auth;

/// <summary>
/// Where the browser sign-in URL was opened from; recorded as the descriptor of the opening event.
/// </summary>
public enum BssOpenOAuthUrlCodePath
{
    Unknown = 0,
    BssAuthStartupFinishing = 1,
}

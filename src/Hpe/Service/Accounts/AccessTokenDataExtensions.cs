using System;
using Google.Hpe.Utils.Timing;

namespace Google.Hpe.Service.Accounts;

/// <summary>
/// Reads the stored access token of an account.
/// </summary>
public static class AccessTokenDataExtensions
{
    /// <summary>
    /// When the access token expires (UTC); the start of the epoch for a token with no expiry.
    /// </summary>
    public static DateTimeOffset ExpirationTimeUtc(
        this PersistedAccountsState.Types.EncryptedAccount.Types.AccessTokenData accessTokenData) =>
        new(accessTokenData.AccessTokenExpirationTimeUtcTicks, TimeSpan.Zero);

    /// <summary>
    /// Whether there is a token that has not expired yet.
    /// </summary>
    public static bool IsValid(
        this PersistedAccountsState.Types.EncryptedAccount.Types.AccessTokenData? accessTokenData,
        IClock clock) =>
        accessTokenData != null && !string.IsNullOrEmpty(accessTokenData.AccessToken) &&
        accessTokenData.ExpirationTimeUtc() > clock.UtcNow;
}

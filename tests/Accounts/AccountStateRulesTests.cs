using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.Errors;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Xunit;
using AccessTokenData = Google.Hpe.Service.Accounts.PersistedAccountsState.Types.EncryptedAccount.Types.AccessTokenData;
using EncryptedAccount = Google.Hpe.Service.Accounts.PersistedAccountsState.Types.EncryptedAccount;

namespace Google.Hpe.Service.Tests.Accounts;

/// <summary>
/// The rules the account jobs read from stored state: when a stored access token may still be used, what of a
/// stored account observers see, when an error code stands for an error, and when the accounts sync turns on.
/// </summary>
public class AccountStateRulesTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void AStoredAccessTokenIsUsedOnlyWhilePresentAndUnexpired()
    {
        var clock = new FixedClock(Now);
        AccessTokenData Token(string token, DateTimeOffset expiry) =>
            new() { AccessToken = token, AccessTokenExpirationTimeUtcTicks = expiry.UtcTicks };

        Assert.True(Token("t", Now.AddMinutes(1)).IsValid(clock));
        Assert.False(Token("t", Now).IsValid(clock));
        Assert.False(Token("t", Now.AddSeconds(-1)).IsValid(clock));
        // A reset token (empty, expiry 0) and a missing one both count as expired, so a new one is fetched at once.
        Assert.False(Token("", Now.AddHours(1)).IsValid(clock));
        Assert.False(new AccessTokenData().IsValid(clock));
        Assert.False(((AccessTokenData?)null).IsValid(clock));
        Assert.Equal(Now.AddMinutes(65), Token("t", Now.AddMinutes(65)).ExpirationTimeUtc());
    }

    [Fact]
    public void APublishedAccountCarriesNoTokensAndIsAuthenticatedOnlyWithARefreshToken()
    {
        var signedIn = new EncryptedAccount
        {
            Email = "a@example.com",
            RefreshToken = "refresh",
            IsOnboarded = true,
            AccessTokenData = new AccessTokenData { AccessToken = "access", AccessTokenExpirationTimeUtcTicks = 1 },
        };
        var published = signedIn.ToPublishedAccount();
        Assert.Equal(new AccountsState.Types.Account { Email = "a@example.com", IsOnboarded = true, IsAuthenticated = true },
            published);

        // Credentials cleared after a revoked refresh token: the account stays, unauthenticated.
        var cleared = new EncryptedAccount { Email = "a@example.com", IsOnboarded = true };
        Assert.False(cleared.ToPublishedAccount().IsAuthenticated);
        Assert.True(cleared.ToPublishedAccount().IsOnboarded);
    }

    [Fact]
    public void OnlyAPresentCodeOtherThanNoneIndicatesAnError()
    {
        Assert.False(((ErrorCode?)null).IndicatesError());
        Assert.False(new ErrorCode(ErrorType.None).IndicatesError());
        Assert.True(ErrorCodes.FstOAuthStateMismatch.IndicatesError());
        // Codes are compared by value, and the user sees the number.
        Assert.Equal(ErrorCodes.RefreshTokenHttp5xxError, new ErrorCode(ErrorType.RefreshTokenHttp5xxError));
        Assert.Equal("406", ErrorCodes.FstOAuthStateMismatch.Value);
    }

    [Fact]
    public void TheAccountsSyncStartsOnlyOnAStepFromOffToOn()
    {
        var flag = new AtomicBoolean();
        Assert.False(flag.UpdateAndCheckForTransitionToTrue(false));
        Assert.True(flag.UpdateAndCheckForTransitionToTrue(true));
        Assert.False(flag.UpdateAndCheckForTransitionToTrue(true));
        Assert.False(flag.UpdateAndCheckForTransitionToTrue(false));
        Assert.True(flag.UpdateAndCheckForTransitionToTrue(true));
    }

    private sealed class FixedClock : IClock
    {
        public FixedClock(DateTimeOffset utcNow) => UtcNow = utcNow;

        public DateTimeOffset UtcNow { get; }

        public DateTimeOffset Now => UtcNow.ToLocalTime();
    }
}

using System.Net;
using System.Text;
using Google.Hpe.Service.Accounts.Auth;
using Google.Hpe.Service.Errors;
using Google.Hpe.Utils.Timing;
using Xunit;
using static Google.Hpe.Service.Util.HttpRequestManager;

namespace Google.Hpe.Service.Tests.Accounts;

public sealed class RefreshTokenParserTests
{
    private static readonly FixedClock Clock = new() { UtcNow = new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero) };

    [Fact]
    public void AFullReplyGivesTheTokensTheExpiryAndTheIdTokensEmail()
    {
        var result = RefreshTokenParser.ParseRefreshToken(Reply(IdToken("{\"email\":\"a@example.com\"}")), Clock);

        Assert.Null(result.ErrorCode);
        Assert.Equal("refresh", result.RefreshToken.Token);
        Assert.Equal("access", result.AccessToken.Token);
        Assert.Equal(Clock.UtcNow.AddSeconds(3600).UtcTicks, result.AccessToken.ExpirationTimeUtcTicks);
        Assert.Equal("a@example.com", result.Email);
        Assert.Equal("{refresh_token:[7 chars],access_token:[6 chars],expires_in:#,id_token:{email:[13 chars]}}",
            RefreshTokenParser.GetJsonShape(Reply(IdToken("{\"email\":\"a@example.com\"}"))));
    }

    [Fact]
    public void TheFirstMissingOrBadFieldDecidesTheError()
    {
        Assert.Equal(ErrorCodes.RefreshTokenMalformattedResponse, RefreshTokenParser.ParseRefreshToken("<html>", Clock).ErrorCode);
        Assert.Equal(ErrorCodes.RefreshTokenMissingRefreshToken,
            RefreshTokenParser.ParseRefreshToken("{\"access_token\":\"access\"}", Clock).ErrorCode);
        Assert.Equal(ErrorCodes.RefreshTokenMissingExpiration, RefreshTokenParser.ParseRefreshToken(
            "{\"refresh_token\":\"r\",\"access_token\":\"a\"}", Clock).ErrorCode);
        Assert.Equal(ErrorCodes.RefreshTokenMalformattedIdToken,
            RefreshTokenParser.ParseRefreshToken(Reply("only.two"), Clock).ErrorCode);
        Assert.Equal(ErrorCodes.RefreshTokenInvalidEmail,
            RefreshTokenParser.ParseRefreshToken(Reply(IdToken("{\"email\":\"nobody\"}")), Clock).ErrorCode);
    }

    [Fact]
    public void HttpErrorsMapToTheirCodes()
    {
        Assert.Equal(ErrorCodes.RefreshTokenOAuthInvalidGrant, Error(HttpStatusCode.BadRequest, "{\"error\":\"invalid_grant\"}"));
        Assert.Equal(ErrorCodes.RefreshTokenHttpInvalidArgument, Error(HttpStatusCode.BadRequest, "<html>"));
        Assert.Equal(ErrorCodes.RefreshTokenHttpResourceExhausted, Error((HttpStatusCode)429, ""));
        Assert.Equal(ErrorCodes.RefreshTokenHttp4xxError, Error((HttpStatusCode)418, ""));
        Assert.Equal(ErrorCodes.RefreshTokenHttp5xxError, Error(HttpStatusCode.BadGateway, ""));
        Assert.Equal(ErrorCodes.RefreshTokenTimeout,
            RefreshTokenParser.GetErrorResult(new WebException("t", WebExceptionStatus.Timeout)).ErrorCode);
    }

    private static ErrorCode Error(HttpStatusCode status, string body) =>
        RefreshTokenParser.GetErrorResult(new HttpErrorResponseException("e", status, body)).ErrorCode;

    private static string Reply(string idToken) =>
        $"{{\"refresh_token\":\"refresh\",\"access_token\":\"access\",\"expires_in\":3600,\"id_token\":\"{idToken}\"}}";

    private static string IdToken(string payload) =>
        "header." + Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".signature";

    private sealed class FixedClock : IClock
    {
        public DateTimeOffset UtcNow { get; set; }

        public DateTimeOffset Now => UtcNow.ToLocalTime();
    }
}

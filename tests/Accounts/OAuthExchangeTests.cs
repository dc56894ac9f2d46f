using System.Net;
using Google.Hpe.Service.Accounts.Auth;
using Xunit;
using static Google.Hpe.Service.Util.HttpRequestManager;

namespace Google.Hpe.Service.Tests.Accounts;

public sealed class OAuthExchangeTests
{
    [Fact]
    public void JsonShapeListsTopLevelKeysWithoutTheirValues()
    {
        var shape = OAuthExchange.GetJsonShape(
            "{\"access_token\":\"secret-value\",\"expires_in\":3599,\"scope\":null,\"nested\":{\"a\":1}}");

        Assert.Equal("{access_token:[12 chars],expires_in:#,scope:null,nested:Object}", shape);
        Assert.DoesNotContain("secret", shape);
        Assert.Equal("[8 chars]", OAuthExchange.GetJsonShape("not json"));
        Assert.Equal("{id_token:parts}", OAuthExchange.GetJsonShape("{\"id_token\":\"x\"}", _ => "parts"));
    }

    [Fact]
    public void OnlyBadCredentialStatusesStopRetriesAndTheirErrorIsLogged()
    {
        Assert.False(OAuthExchange.IsRetryable(new HttpErrorResponseException("e", HttpStatusCode.BadRequest, "")));
        Assert.False(OAuthExchange.IsRetryable(new HttpErrorResponseException("e", HttpStatusCode.Forbidden, "")));
        Assert.True(OAuthExchange.IsRetryable(new HttpErrorResponseException("e", HttpStatusCode.TooManyRequests, "")));
        Assert.True(OAuthExchange.IsRetryable(new HttpErrorResponseException("e", HttpStatusCode.BadGateway, "")));

        var revoked = new HttpErrorResponseException("HTTP 400", HttpStatusCode.BadRequest,
            "{\"error\":\"invalid_grant\",\"error_description\":\"Token has been expired or revoked.\"}");
        Assert.Equal("invalid_grant: Token has been expired or revoked.", OAuthExchange.GetErrorLogMessage(revoked));
        Assert.Equal("HTTP 500", OAuthExchange.GetErrorLogMessage(
            new HttpErrorResponseException("HTTP 500", HttpStatusCode.InternalServerError, "<html>")));
    }
}

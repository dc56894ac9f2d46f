using System.Net;
using Google.Hpe.Service.Accounts.Auth;
using Google.Hpe.Service.Phenotype;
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

    [Fact]
    public async Task TheCodeExchangePostsToTheDefaultUrlWhileTheFlagIsUnsetAndToTheFlagsValueOnceSet()
    {
        var overridesPath = Path.GetTempFileName();
        File.WriteAllText(overridesPath, """{"authFeature": {"tokenExchangeUrl": "http://localhost:47100/other-token"}}""");
        var controller = new PhenotypeFlagsController(
            new PhenotypeFlagsOverrides(new PhenotypeFlagsOverridesReader(), null, overridesPath));
        var http = new RecordingHttpRequestManager();
        var form = new Dictionary<string, string> { ["code"] = "c" };

        // Before the first fetch every flag is unset.
        await Assert.ThrowsAsync<HttpRequestException>(() => OAuthExchange.ExchangeTokenAsync(form, http, controller));
        controller.Refresh();
        await Assert.ThrowsAsync<HttpRequestException>(() => OAuthExchange.ExchangeTokenAsync(form, http, controller));
        File.Delete(overridesPath);

        Assert.Equal(new[] { "https://oauth2.googleapis.com/token", "http://localhost:47100/other-token" },
            http.Requests.Select(r => r.Url));
    }
}

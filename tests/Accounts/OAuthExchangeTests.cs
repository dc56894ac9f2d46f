using System.Net;
using Google.Hpe.Service.Accounts.Auth;
using Google.Hpe.Service.Phenotype;
using Xunit;
using static Google.Hpe.Service.Util.HttpRequestManager;

namespace Google.Hpe.Service.Tests.Accounts;

public sealed class OAuthExchangeTests
{
    [Fact]
    public void OnlyBadCredentialStatusesStopTheAccessTokensRetries()
    {
        // A refused token invalidates the account (its user is asked to sign in again); any other error is retried.
        Assert.False(OAuthExchange.IsRetryable(new HttpErrorResponseException("e", HttpStatusCode.BadRequest, "")));
        Assert.True(OAuthExchange.IsRetryable(new HttpErrorResponseException("e", HttpStatusCode.BadGateway, "")));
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

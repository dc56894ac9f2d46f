using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Google.Play.Games.OmahaInteg;
using Google.Play.Games.Service.OmahaUpdate;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Google.Hpe.Service.Tests.Gateway;

public class OmahaUpdateCheckerTests
{
    private const string AppId = "{APP-ID}";

    private sealed class FakeUpdateServer : HttpMessageHandler
    {
        private readonly Func<HttpResponseMessage> _answer;

        public FakeUpdateServer(Func<HttpResponseMessage> answer) => _answer = answer;

        public List<(Uri Url, string Body)> Requests { get; } = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add((request.RequestUri!, await request.Content!.ReadAsStringAsync(cancellationToken)));
            return _answer();
        }
    }

    private static string Response(string updateCheck, string appStatus = "ok") =>
        ")]}'\n{\"response\":{\"protocol\":\"3.1\",\"app\":[{\"appid\":\"" + AppId + "\",\"status\":\"" + appStatus +
        "\",\"updatecheck\":" + updateCheck + "}]}}";

    [Fact]
    public void ResponseDecidesUpdateOrNoUpdate()
    {
        var offered = OmahaUpdateChecker.ParseUpdateCheckResponse(
            Response("{\"status\":\"ok\",\"manifest\":{\"version\":\"2.0.1\"}}"), AppId);
        var none = OmahaUpdateChecker.ParseUpdateCheckResponse(Response("{\"status\":\"noupdate\"}"), AppId);

        Assert.Equal(OmahaUpdateStatus.UpdateAvailable, offered.UpdateStatus);
        Assert.Equal("2.0.1", offered.AvailableVersion);
        Assert.Equal(OmahaExitCodes.Success, offered.RelevantExitCode);
        Assert.Equal(OmahaUpdateStatus.StatusNoUpdate, none.UpdateStatus);
        Assert.Null(none.AvailableVersion);
        Assert.Equal(OmahaExitCodes.Success, none.RelevantExitCode);
    }

    [Theory]
    [InlineData("not json")]
    [InlineData("{\"response\":{\"app\":[]}}")]
    public void UnreadableOrForeignResponsesAreErrors(string body)
    {
        var state = OmahaUpdateChecker.ParseUpdateCheckResponse(body, AppId);

        Assert.Equal(OmahaUpdateStatus.Error, state.UpdateStatus);
        Assert.NotEqual(OmahaExitCodes.Success, state.RelevantExitCode);
    }

    [Fact]
    public void ServerErrorsAndOfferWithoutVersionAreErrors()
    {
        var unknownApp = OmahaUpdateChecker.ParseUpdateCheckResponse(Response("{}", "error-unknownApplication"), AppId);
        var noVersion = OmahaUpdateChecker.ParseUpdateCheckResponse(Response("{\"status\":\"ok\"}"), AppId);

        Assert.Equal(OmahaUpdateStatus.Error, unknownApp.UpdateStatus);
        Assert.Equal("error-unknownApplication", unknownApp.CompletionMessage);
        Assert.Equal(OmahaUpdateStatus.Error, noVersion.UpdateStatus);
        Assert.Null(noVersion.AvailableVersion);
    }

    [Fact]
    public async Task CheckPostsTheAppToTheConfiguredUrlAndEndsWithTheResult()
    {
        var server = new FakeUpdateServer(() => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent(Response("{\"status\":\"ok\",\"manifest\":{\"version\":\"3.0\"}}")),
        });
        var url = new Uri("https://update.example/service/update2/json");
        var checker = new OmahaUpdateChecker(new HttpClient(server), url, AppId);

        var frames = new List<OmahaUpdateState>();
        await foreach (var frame in checker.CheckForUpdateAsync("1.0", "beta"))
            frames.Add(frame);

        Assert.Equal(new[] { OmahaUpdateStatus.CheckingForUpdate, OmahaUpdateStatus.UpdateAvailable },
            frames.ConvertAll(f => f.UpdateStatus));
        Assert.Equal(OmahaAppCommandStatus.Completed, frames[^1].CommandStatus);
        var (sentTo, body) = Assert.Single(server.Requests);
        Assert.Equal(url, sentTo);
        var app = JObject.Parse(body)["request"]!["app"]![0]!;
        Assert.Equal(AppId, (string?)app["appid"]);
        Assert.Equal("1.0", (string?)app["version"]);
        Assert.Equal("beta", (string?)app["ap"]);
    }

    [Fact]
    public async Task HttpFailureEndsInAnErrorFrame()
    {
        var server = new FakeUpdateServer(() => new HttpResponseMessage(HttpStatusCode.ServiceUnavailable));
        var checker = new OmahaUpdateChecker(new HttpClient(server), new Uri("https://update.example/u"), AppId);

        OmahaUpdateState? last = null;
        await foreach (var frame in checker.CheckForUpdateAsync("1.0", ""))
            last = frame;

        Assert.Equal(OmahaUpdateStatus.Error, last!.UpdateStatus);
        Assert.Equal(503, last.OmahaErrorCode);
        Assert.NotEqual(OmahaExitCodes.Success, last.RelevantExitCode);
    }
}

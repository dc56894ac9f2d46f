using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Web;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.Accounts.Auth;
using Google.Hpe.Service.Tests.Service;
using Google.Hpe.Service.Tests.Support;
using Google.Hpe.Service.Util;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Google.Hpe.Service.Tests.Accounts;

/// <summary>Stands in for the OAuth servers: records each request, then fails it as an unreachable server would.</summary>
internal sealed class RecordingHttpRequestManager : IHttpRequestManager
{
    public List<(string Url, Dictionary<string, string> Form)> Requests { get; } = new();

    private Task<TResponse> Record<TResponse>(string url, IEnumerable<KeyValuePair<string, string>> form)
    {
        lock (Requests)
        {
            Requests.Add((url, new Dictionary<string, string>(form)));
        }
        return Task.FromException<TResponse>(new HttpRequestException("No server at " + url));
    }

    public Task<TResponse> SendHeadAsync<TResponse>(string url, Func<HttpResponseMessage, Task<TResponse>> parseResponse,
        CancellationToken cancellationToken = default) => Record<TResponse>(url, new Dictionary<string, string>());

    public Task<TResponse> SendGetAsync<TResponse>(string url, Func<HttpResponseMessage, Task<TResponse>> parseResponse,
        CancellationToken cancellationToken = default) => Record<TResponse>(url, new Dictionary<string, string>());

    public Task<TResponse> SendPostUrlEncodedAsync<TResponse>(string url,
        IEnumerable<KeyValuePair<string, string>> requestBodyFormParams,
        Func<HttpResponseMessage, Task<TResponse>> parseResponse, CancellationToken cancellationToken = default) =>
        Record<TResponse>(url, requestBodyFormParams);

    public Task<TResponse> SendPostJsonAsync<TResponse>(string url, string jsonPostBody,
        Func<HttpResponseMessage, Task<TResponse>> parseResponse, CancellationToken cancellationToken = default) =>
        Record<TResponse>(url, new Dictionary<string, string>());
}

[Collection(ProgramStages.Name)]
public sealed class SignInTests
{
    [Fact]
    public async Task ATlsHelloIsSentIntoANewFlow_AndTheRedirectCarryingTheCodeIsAcceptedAndExchangedAtTheServedUrls()
    {
        var http = new RecordingHttpRequestManager();
        await using var provider = BssServiceProviderTests.Create(s => s.AddSingleton<IHttpRequestManager>(http));
        provider.GetService<IAccountsModule>();
        var login = provider.GetService<ILoginHandler>();
        await ProgramStages.ActivateAllAsync();
        await login.AsScope().WaitForActivationAsync().WaitAsync(TimeSpan.FromSeconds(30));
        var authUrl = login.BeginOAuthFlow(() => { }, null, null)!;

        // A browser that speaks TLS to the plain listener starts its handshake with a 0x16 record.
        var retryUrl = Location(await SendToRedirectUriAsync(authUrl, new byte[] { 0x16, 3, 1, 0, 5, 1, 0, 0, 1, 3 }));
        Assert.StartsWith(Google.Hpe.Service.Properties.Settings.Default.SignInPageUrl + "?", retryUrl);
        Assert.Empty(http.Requests);

        var state = HttpUtility.ParseQueryString(new Uri(retryUrl).Query)["state"];
        var accepted = await SendToRedirectUriAsync(retryUrl,
            Encoding.UTF8.GetBytes($"GET /?state={state}&code=the-code HTTP/1.1\r\nHost: localhost\r\n\r\n"));
        Assert.Equal("http://localhost:47100/auth/signin/success", Location(accepted));
        // The answer to the browser can come before the handler's task is kept: wait for the exchange itself.
        for (var i = 0; i < 300 && http.Requests.Count == 0; i++)
        {
            await Task.Delay(100);
        }
        var (url, form) = Assert.Single(http.Requests);
        Assert.Equal("http://localhost:47100/token", url);
        Assert.Equal("the-code", form["code"]);
    }

    /// <summary>Sends <paramref name="request"/> to the redirect URI the auth URL names and returns the answer.</summary>
    private static async Task<string> SendToRedirectUriAsync(string authUrl, byte[] request)
    {
        var redirectUri = new Uri(HttpUtility.ParseQueryString(new Uri(authUrl).Query)["redirect_uri"]!);
        using var client = new TcpClient();
        await client.ConnectAsync(redirectUri.Host, redirectUri.Port);
        var stream = client.GetStream();
        await stream.WriteAsync(request);
        using var reader = new StreamReader(stream);
        return await reader.ReadToEndAsync().WaitAsync(TimeSpan.FromSeconds(30));
    }

    private static string Location(string response) =>
        response.Split("\r\n").Single(line => line.StartsWith("Location: ", StringComparison.Ordinal))["Location: ".Length..];
}

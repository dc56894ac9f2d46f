using System.Net.Sockets;
using System.Web;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.Tests.Service;
using Google.Hpe.Service.Tests.Support;
using Xunit;

namespace Google.Hpe.Service.Tests.Accounts;

[Collection(RemoteServersCollection.Name)]
public sealed class SignInTests
{
    private readonly RemoteServersStandIn _servers;

    public SignInTests(RemoteServersStandIn servers) => _servers = servers;

    /// <summary>
    /// A browser that speaks TLS to the program's plain listener is sent back to the sign-in page in a new flow, and
    /// that sign-in adds the account.
    /// </summary>
    [Fact]
    public async Task ABrowserSpeakingTlsToTheListener_IsSentToANewSignIn_ThatAddsTheAccount()
    {
        await using var provider = BssServiceProviderTests.Create(null, _servers.FlagsOverrideArg);
        await ProgramStages.ActivateAllAsync();
        var accounts = provider.GetService<IAccountsModule>();
        await accounts.AccountsState.GetCurrentStateAsync(default).WaitAsync(TimeSpan.FromSeconds(30));
        var account = accounts.StartAddAccountFlow(out var signInPage);

        // A TLS handshake starts with a 0x16 record.
        var retryUrl = Location(await SendToRedirectUriAsync(signInPage.ToString(), new byte[] { 0x16, 3, 1, 0, 5, 1, 0, 0, 1, 3 }));
        Assert.StartsWith(Google.Hpe.Service.Properties.Settings.Default.SignInPageUrl + "?", retryUrl);
        Assert.NotEqual(HttpUtility.ParseQueryString(signInPage.Query)["state"],
            HttpUtility.ParseQueryString(new Uri(retryUrl).Query)["state"]);

        using var browser = new HttpClient();
        var landed = await browser.GetAsync(retryUrl);
        Assert.Equal(new Uri(_servers.HttpBaseUrl + "/auth/signin/success"), landed.RequestMessage!.RequestUri);
        Assert.Equal("player@example.com", (await RunningProgram.ActiveAsync(account)).Email);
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

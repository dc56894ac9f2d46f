using System.Net;
using System.Text.Json;
using System.Web;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.Accounts.Storage;
using Google.Hpe.Service.Tests.Support;
using Xunit;

namespace Google.Hpe.Service.Tests.Accounts;

/// <summary>
/// Accounts signed in at the remote servers' stand-in and onboarded on an earlier run, kept in the container's accounts
/// storage as the accounts module keeps them, so that the module restores them when it is made; the first is the
/// foreground account.
/// </summary>
internal static class SavedAccounts
{
    /// <summary>Saves the accounts in the storage of a container made by <c>AccountRequestTests.SignedInProgram</c>; returns their refresh tokens.</summary>
    public static async Task<string[]> SaveAsync(BssServiceProvider provider, params string[] emails)
    {
        var servers = provider.GetService<RemoteServersStandIn>();
        var state = new PersistedAccountsState { ForegroundAccountEmail = emails[0] };
        var tokens = new List<string>();
        foreach (var email in emails)
        {
            tokens.Add(await SignInAsync(servers, email));
            state.Accounts.Add(email, new PersistedAccountsState.Types.EncryptedAccount
                { Email = email, RefreshToken = tokens[^1], IsOnboarded = true, IsAuthenticated = true });
        }
        await provider.GetService<AccountsStorage>().SaveStateAsync(state);
        return tokens.ToArray();
    }

    /// <summary>Whether the servers still take <paramref name="refreshToken"/> for an access token.</summary>
    public static async Task<bool> IsValidAsync(RemoteServersStandIn servers, string refreshToken)
    {
        using var http = new HttpClient();
        var answer = await http.PostAsync(servers.HttpBaseUrl + "/token", new FormUrlEncodedContent(new Dictionary<string, string>
            { ["grant_type"] = "refresh_token", ["refresh_token"] = refreshToken }));
        return answer.IsSuccessStatusCode;
    }

    /// <summary>The sign-in of an earlier run: the sign-in page's code for the account, exchanged for its refresh token.</summary>
    private static async Task<string> SignInAsync(RemoteServersStandIn servers, string email)
    {
        const string redirectUri = "http://localhost/";
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var page = await browser.GetAsync(
            $"{servers.HttpBaseUrl}/o/oauth2/auth?response_type=code&redirect_uri={redirectUri}&login_hint={HttpUtility.UrlEncode(email)}");
        var code = HttpUtility.ParseQueryString(page.Headers.Location!.Query)["code"]!;
        var tokens = await browser.PostAsync(servers.HttpBaseUrl + "/token", new FormUrlEncodedContent(new Dictionary<string, string>
            { ["grant_type"] = "authorization_code", ["code"] = code, ["redirect_uri"] = redirectUri }));
        Assert.Equal(HttpStatusCode.OK, tokens.StatusCode);
        return JsonDocument.Parse(await tokens.Content.ReadAsStringAsync()).RootElement.GetProperty("refresh_token").GetString()!;
    }
}

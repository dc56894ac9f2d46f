// Part of the remote servers' stand-in (see Program.cs): the OAuth endpoints of the sign-in code. Accounts and their
// codes and tokens are kept in memory while the stand-in runs.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.WebUtilities;

namespace Google.Hpe.Stubs.RemoteServers;

/// <summary>
/// The authorization page signs in the request's login_hint (or the data file's default account) at once; the token
/// endpoint exchanges a code with its PKCE verifier for a refresh token, and a refresh token for an access token (or,
/// at the token bootstrap endpoint, for an Android auth code); a revoked refresh token is refused from then on.
/// </summary>
public sealed class OAuthServer
{
    private static readonly TimeSpan AccessTokenLifetime = TimeSpan.FromHours(1);

    private sealed record Code(string Email, string RedirectUri, string CodeChallenge);

    private readonly Offers _offers;
    private readonly ConcurrentDictionary<string, Code> _codes = new();
    private readonly ConcurrentDictionary<string, string> _refreshTokens = new();
    private readonly ConcurrentDictionary<string, string> _accessTokens = new();

    public OAuthServer(Offers offers) => _offers = offers;

    /// <summary>The account of a valid access token; null for none or an unknown one.</summary>
    public string? FindAccount(string? accessToken) =>
        accessToken != null && _accessTokens.TryGetValue(accessToken, out var email) ? email : null;

    public IResult Authorize(HttpRequest request)
    {
        var query = request.Query;
        string redirectUri = query["redirect_uri"].ToString(), state = query["state"].ToString();
        if (redirectUri.Length == 0 || query["response_type"] != "code")
        {
            return Results.BadRequest("redirect_uri and response_type=code are needed");
        }
        var email = query["login_hint"].ToString() is { Length: > 0 } hint ? hint : _offers.DefaultAccountEmail;
        var code = NewToken("code");
        _codes[code] = new Code(email, redirectUri, query["code_challenge"].ToString());
        return Results.Redirect(QueryHelpers.AddQueryString(redirectUri,
            new Dictionary<string, string?> { ["code"] = code, ["state"] = state }));
    }

    public async Task<IResult> ExchangeAsync(HttpRequest request)
    {
        var form = await request.ReadFormAsync();
        switch (form["grant_type"].ToString())
        {
            case "authorization_code":
                if (!_codes.TryRemove(form["code"].ToString(), out var code)
                    || (form["redirect_uri"].Count > 0 && form["redirect_uri"] != code.RedirectUri)
                    || (code.CodeChallenge.Length > 0 && Challenge(form["code_verifier"].ToString()) != code.CodeChallenge))
                {
                    return Error("invalid_grant", "The code is unknown, used, or its redirect URI or verifier don't match.");
                }
                var refreshToken = NewToken("refresh");
                _refreshTokens[refreshToken] = code.Email;
                return Tokens(code.Email, refreshToken);
            case "refresh_token":
                return _refreshTokens.TryGetValue(form["refresh_token"].ToString(), out var email)
                    ? Tokens(email, null)
                    : Error("invalid_grant", "Token has been expired or revoked.");
            default:
                return Error("unsupported_grant_type", form["grant_type"].ToString());
        }
    }

    public IResult Revoke(HttpRequest request)
    {
        var token = request.Query["token"].ToString();
        var revoked = _refreshTokens.TryRemove(token, out _) | _accessTokens.TryRemove(token, out _);
        return revoked ? Results.Ok() : Error("invalid_token", "The token is unknown.");
    }

    /// <summary>
    /// The Android auth code of an account: exchanges the account's refresh token (with the device it is for) for a
    /// code computed from both, with which the Android user signs the account in; an unknown or revoked token is
    /// refused.
    /// </summary>
    public async Task<IResult> AndroidAuthCodeAsync(HttpRequest request)
    {
        var body = await JsonSerializer.DeserializeAsync<Dictionary<string, string>>(request.Body) ?? new();
        if (!body.TryGetValue("refresh_token", out var refreshToken) || !_refreshTokens.ContainsKey(refreshToken))
        {
            return Error("invalid_grant", "Token has been expired or revoked.");
        }
        var code = Base64Url(SHA256.HashData(Encoding.UTF8.GetBytes(refreshToken + "|" + body.GetValueOrDefault("device_id"))));
        return Results.Json(new Dictionary<string, string> { ["token"] = "android-" + code });
    }

    private IResult Tokens(string email, string? refreshToken)
    {
        var accessToken = NewToken("access");
        _accessTokens[accessToken] = email;
        var answer = new Dictionary<string, object>
        {
            ["access_token"] = accessToken,
            ["expires_in"] = (int)AccessTokenLifetime.TotalSeconds,
            ["token_type"] = "Bearer",
            ["id_token"] = IdToken(email),
        };
        if (refreshToken != null)
        {
            answer["refresh_token"] = refreshToken;
        }
        return Results.Json(answer);
    }

    private static IResult Error(string error, string description) =>
        Results.Json(new Dictionary<string, string> { ["error"] = error, ["error_description"] = description },
            statusCode: StatusCodes.Status400BadRequest);

    /// <summary>An unsigned JWT whose payload names the account.</summary>
    private static string IdToken(string email) =>
        Base64Url(Encoding.UTF8.GetBytes("""{"alg":"none","typ":"JWT"}""")) + "." +
        Base64Url(JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
        {
            ["email"] = email, ["email_verified"] = true, ["iat"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        })) + ".";

    private static string Challenge(string verifier) => Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    private static string NewToken(string kind) => $"{kind}-{Base64Url(RandomNumberGenerator.GetBytes(24))}";

    private static string Base64Url(byte[] bytes) => WebEncoders.Base64UrlEncode(bytes);
}

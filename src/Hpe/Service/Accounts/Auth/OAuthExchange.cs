using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;
using Google.Hpe.Service.Util;
using Google.Play.Games.Service.Phenotype;
using static Google.Hpe.Service.Util.HttpRequestManager;
using Newtonsoft.Json.Linq;

namespace Google.Hpe.Service.Accounts.Auth
{
    /// <summary>
    /// The <see cref="RefreshTokenParser"/> and <see cref="OAuthLoginHandler"/> have common logic for making the token exchange request as
    /// well as handling any errors. This class encapsulates that logic into a common space to reduce code duplication.
    /// </summary>
    internal static class OAuthExchange
    {
        // Client ID and secret for the Play Games OAuth Desktop app
        internal const string GamesClientId = "YOUR_CLIENT_ID";
        internal const string GamesClientSecret = "YOUR_CLIENT_SECRET";

        /// <summary>
        /// Default API endpoint for getting new access token(s) from a refresh token and/or an auth code.
        /// </summary>
        private const string DefaultTokenExchangeUrl = "https://oauth2.googleapis.com/token";

        private static readonly Logger _log = Logger.ForEnclosingType();

        /// <summary>
        /// Client should not retry an exchange request when the response has a code from this list,
        /// meaning the token/code is bad or revoked. Otherwise, retry.
        /// Every other client should also retry when there is an IO error.
        /// </summary>
        private static readonly HttpStatusCode[] _badCredentialsHttpStatuses = {
            HttpStatusCode.BadRequest, // 400, "invalid_grant", for example refresh token revoked.
            HttpStatusCode.Unauthorized, // 401
            HttpStatusCode.Forbidden, // 403
            HttpStatusCode.NotFound, // 404
        };

        /// <summary>
        /// The flags controller may be null, and then the built-in endpoint is used; a null flag
        /// value also falls back to it.
        /// </summary>
        internal static string TokenExchangeUrl(IPhenotypeFlagsController phenotypeFlagsController) =>
            phenotypeFlagsController?.Flags.AuthFeature.TokenExchangeUrl ?? DefaultTokenExchangeUrl;

        /// <summary>
        /// The flag holds a comma-separated list, e.g. "a,b" gives two scopes; entries are not
        /// trimmed, so "a, b" yields " b".
        /// </summary>
        internal static string[] AccessTokenScopesList(IPhenotypeFlagsController phenotypeFlagsController,
            string[] defaultAccessTokenScopesList) =>
            phenotypeFlagsController?.Flags.AuthFeature.AccessTokenScopes.Split(',') ?? defaultAccessTokenScopesList;

        /// <returns>
        /// An instance of <see cref="DateTimeOffset"/> from expires_in, json response, representing the date and time
        /// at which the access token that was granted expires at - with UTC offset.
        /// </returns>
        internal static DateTimeOffset FetchExpiration(JObject jsonResponse, IClock clock) =>
            clock.UtcNow.AddSeconds(jsonResponse["expires_in"].Value<double>());

        /// <summary>
        /// Only 400, 401, 403 and 404 stop retries; any other status, including 429 and 5xx, counts
        /// as retryable.
        /// </summary>
        internal static bool IsRetryable(HttpErrorResponseException e)
        {
            if (_badCredentialsHttpStatuses.Contains(e.StatusCode))
            {
                _log.Error($"HTTP error {(int)e.StatusCode} is not retryable");
                return false;
            }
            _log.Warn($"HTTP error {(int)e.StatusCode} is retryable");
            return true;
        }

        /// <summary>
        /// Resolves the endpoint on each call, so a flag change takes effect on the next exchange;
        /// the body is returned as a raw string for the caller to parse.
        /// </summary>
        internal static Task<string> ExchangeTokenAsync(
            IEnumerable<KeyValuePair<string, string>> requestBodyFormParams,
            IHttpRequestManager httpRequestManager,
            IPhenotypeFlagsController phenotypeFlagsController,
            CancellationToken ct = default) =>
            httpRequestManager.SendPostUrlEncodedAsync<string>(TokenExchangeUrl(phenotypeFlagsController),
                requestBodyFormParams,
                response => response.Content.ReadAsStringAsync(), ct);

        /// <returns>
        /// A message that can be used in tracking our logs for testing and debugging, given <see cref="Exception"/> is
        /// some type of HTTP error.
        /// </returns>
        internal static string GetErrorLogMessage(Exception e)
        {
            switch (e)
            {
                case HttpErrorResponseException originalException:
                    var errorResponseBody = originalException.ResponseBody;
                    var message = originalException.Message;

                    // Parse the response body as JSON
                    var jsonResponse = JObjectUtils.TryParse(errorResponseBody);
                    // When the body is not JSON or has no "error" key, the exception message is
                    // kept as is.
                    var error = JObjectUtils.TryGetStringValue(jsonResponse, "error");
                    if (!string.IsNullOrEmpty(error))
                    {
                        // `error_description` is only present for detailed error messages
                        message = error;
                        var errorDescription = JObjectUtils.TryGetStringValue(jsonResponse, "error_description");
                        if (!string.IsNullOrEmpty(errorDescription))
                        {
                            // Gives a message such as "invalid_grant: Token has been expired or
                            // revoked." when both fields are present.
                            message += $": {errorDescription}";
                        }
                    }
                    return message;
                // For general exceptions just return what's already there
                default:
                    // Non-HTTP exceptions log the full ToString, including the stack trace.
                    return e.ToString();
            }
        }

        /// <summary>
        /// Extracts the JSON shape from the given body, where keys are shown with their types and primitive value
        /// types are excluded. For example:
        /// <code>{ &quot;exchanged_code&quot;: &lt;string&gt; }</code>
        /// Note that <paramref name="keyValueHandler"/>, if non-null, can be used to override the default shown for
        /// specific types/keys; for instance, an ID token can have its parts split and parsed so that the shape can be
        /// logged.
        /// </summary>
        /// <remarks>
        /// Failing to parse the JSON returns only the length of the <paramref name="body"/> to the caller.
        /// </remarks>
        /// <returns>
        /// The shape of the given <paramref name="body"/>.
        /// </returns>
        internal static string GetJsonShape(string body, Func<KeyValuePair<string, JToken>, string> keyValueHandler = null)
        {
            // An empty or null body gives an empty shape rather than "[0 chars]".
            if (string.IsNullOrEmpty(body)) return "";
            var jsonObject = JObjectUtils.TryParse(body);
            if (jsonObject == null)
            {
                return $"[{body.Length} chars]";
            }
            // Only top-level keys are listed; nested objects and arrays show only their token
            // type. A handler returning null falls back to the default placeholder.
            var jsonShapeParts = jsonObject.Select((KeyValuePair<string, JToken> keyValuePair) => keyValuePair.Key + ":" +
                (keyValueHandler?.Invoke(keyValuePair) ?? DefaultJsonShapePlaceholder(keyValuePair.Value)));
            // Triple braces emit literal braces around the joined parts, e.g. "{access_token:[120
            // chars],expires_in:#}".
            return $"{{{string.Join(",", jsonShapeParts)}}}";
        }

        private static string DefaultJsonShapePlaceholder(JToken token)
        {
            switch (token?.Type)
            {
                case null:
                case JTokenType.None:
                case JTokenType.Null:
                    return "null";
                case JTokenType.String:
                    // Only the length of a string is written, so token values never reach the log.
                    return $"[{((string)token).Length} chars]";
                case JTokenType.Integer:
                    return "#";
                case JTokenType.Float:
                    return "#.#";
                default:
                    return $"{token?.Type}";
            }
        }
    }
}

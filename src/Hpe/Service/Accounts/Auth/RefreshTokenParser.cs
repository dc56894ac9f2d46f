/*
 * Turns the body returned by the token exchange into a RefreshTokenResult by checking, in order,
 * the refresh token, the access token, the expiry, the ID token and the email inside it; the first
 * check that fails decides the error code. It also maps exceptions thrown by the exchange request
 * to error codes. WebExceptions are mapped by socket status, and HttpErrorResponseExceptions by
 * HTTP status and the OAuth "error" field. GetJsonShape builds a loggable outline of the response,
 * with the ID token replaced by the shape of its decoded payload.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using Google.Hpe.Service.Util;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;
using Google.Hpe.Service.Errors;
using static Google.Hpe.Service.Util.HttpRequestManager;
using Google.Hpe.Service.V1;
using Newtonsoft.Json.Linq;

namespace Google.Hpe.Service.Accounts.Auth
{
    /// <summary>
    /// Exchanges the given auth code (belonging to a user) for an appropriate refresh token and access token.
    /// </summary>
    internal static class RefreshTokenParser
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        /// <summary>
        /// Shared by the parser and by GetJsonShape, which uses it to pick out the one entry it
        /// expands.
        /// </summary>
        private const string IdTokenKey = "id_token";
        /// <summary>
        /// A JWT is header.payload.signature, so splitting on '.' must give exactly three parts;
        /// only the payload, at index 1, is read.
        /// </summary>
        private const int JwtPartsCount = 3;

        /// <summary>
        /// A result with tokens is built only when all checks pass; every failure returns an
        /// error-only result whose tokens and email stay default.
        /// </summary>
        internal static RefreshTokenResult ParseRefreshToken(string responseBody, IClock clock)
        {
            // A null from TryParse is taken to mean the body is not a JSON object.
            var jsonResponse = JObjectUtils.TryParse(responseBody);
            if (jsonResponse == null)
            {
                return new RefreshTokenResult(ErrorCodes.RefreshTokenMalformattedResponse);
            }

            var newRefreshTokenString = JObjectUtils.TryGetStringValue(jsonResponse, "refresh_token");
            if (string.IsNullOrEmpty(newRefreshTokenString))
            {
                return new RefreshTokenResult(ErrorCodes.RefreshTokenMissingRefreshToken);
            }
            _log.Info($"Refresh token received");

            var accessTokenString = JObjectUtils.TryGetStringValue(jsonResponse, "access_token");
            if (string.IsNullOrEmpty(accessTokenString))
            {
                return new RefreshTokenResult(ErrorCodes.RefreshTokenMissingAccessToken);
            }
            _log.Info($"Access token received");

            DateTimeOffset accessTokenExpirationTimeUtc;
            try
            {
                // Adds expires_in seconds to the clock's current UTC time, e.g. expires_in 3600
                // read at 12:00 UTC gives 13:00 UTC; any exception while reading the value is
                // reported below as a missing expiration.
                accessTokenExpirationTimeUtc = OAuthExchange.FetchExpiration(jsonResponse, clock);
                _log.Info($"Access token expiration datetime received ({accessTokenExpirationTimeUtc.LocalDateTime})");
            }
            catch
            {
                return new RefreshTokenResult(ErrorCodes.RefreshTokenMissingExpiration);
            }

            var idTokenString = JObjectUtils.TryGetStringValue(jsonResponse, IdTokenKey);
            if (string.IsNullOrEmpty(idTokenString))
            {
                return new RefreshTokenResult(ErrorCodes.RefreshTokenMissingIdToken);
            }

            string emailAddress;
            try
            {
                // A token with no dots gives one part and one with extra dots gives more; both
                // fail the count check.
                var jwtParts = idTokenString.Split('.');
                if (jwtParts.Length != JwtPartsCount)
                {
                    _log.Error($"Error parsing id token: contained {jwtParts.Length} parts instead of", $"{JwtPartsCount}");
                    return new RefreshTokenResult(ErrorCodes.RefreshTokenMalformattedIdToken);
                }
                // The payload is URL-safe base64 that decodes to JSON; bad base64 or bad JSON
                // throws and lands in the catch as a malformed ID token.
                var jsonToken = JObject.Parse(ExtractTokenFromJwtParts(jwtParts));
                emailAddress = JObjectUtils.TryGetStringValue(jsonToken, "email");
            }
            catch
            {
                return new RefreshTokenResult(ErrorCodes.RefreshTokenMalformattedIdToken);
            }

            // A payload without an "email" claim does not throw; it ends here, as does any value
            // lacking '@'.
            if (string.IsNullOrEmpty(emailAddress) || !emailAddress.Contains("@"))
            {
                return new RefreshTokenResult(ErrorCodes.RefreshTokenInvalidEmail);
            }
            _log.Info($"Email received");

            // The expiry is kept as UTC ticks, so it does not depend on the local time zone.
            return new RefreshTokenResult(
                refreshToken: new RefreshToken { Token = newRefreshTokenString },
                accessToken: new AccessToken
                {
                    Token = accessTokenString,
                    ExpirationTimeUtcTicks = accessTokenExpirationTimeUtc.UtcTicks,
                },
                email: emailAddress);
        }

        /// <summary>
        /// Callers must pass at least two parts; the parser has already checked for three, and the
        /// shape logger catches the index error.
        /// </summary>
        private static string ExtractTokenFromJwtParts(string[] jwtParts)
        {
            var bytes = HttpRequestManager.BytesFromUrlEncodedBase64(jwtParts[1]);
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Wraps an exchange failure as an error-only result with no tokens.
        /// </summary>
        internal static RefreshTokenResult GetErrorResult(Exception e) => new RefreshTokenResult(GetErrorCode(e));

        /// <summary>
        /// Dispatches on runtime type; any other exception type, or null, maps to
        /// RefreshTokenUnknownError.
        /// </summary>
        private static ErrorCode GetErrorCode(Exception e)
        {
            if (e is WebException webException)
            {
                return GetErrorCode(webException);
            }
            else if (e is HttpErrorResponseException httpErrorResponseException)
            {
                return GetErrorCode(httpErrorResponseException);
            }
            else
            {
                return ErrorCodes.RefreshTokenUnknownError;
            }
        }

        private static ErrorCode GetErrorCode(WebException e)
        {
            // ReceiveFailure and Timeout are checked before the switch and both count as timeouts.
            if (_timeoutStatuses.Contains(e.Status))
            {
                return ErrorCodes.RefreshTokenTimeout;
            }
            switch (e.Status)
            {
                case WebExceptionStatus.SendFailure:
                    return ErrorCodes.RefreshTokenSendFailure;
                case WebExceptionStatus.SecureChannelFailure:
                    return ErrorCodes.RefreshTokenSslTlsConnectionFailure;
                default:
                    return ErrorCodes.RefreshTokenUnknownError;
            }
        }

        /// <summary>
        /// Named statuses are matched first; any other status is grouped by its hundreds digit,
        /// e.g. 404 / 100 = 4 gives Http4xxError, 502 gives Http5xxError and 302 gives
        /// RefreshTokenUnknownError.
        /// </summary>
        private static ErrorCode GetErrorCode(HttpErrorResponseException e)
        {
            switch (e.StatusCode)
            {
                case HttpStatusCode.BadRequest:
                    // A 400 response is refined by its OAuth "error" value; any value outside the
                    // five listed, or none, falls to RefreshTokenHttpInvalidArgument.
                    var parsedJson = JObjectUtils.TryParse(e.ResponseBody);
                    switch (JObjectUtils.TryGetStringValue(parsedJson, "error"))
                    {
                        case "invalid_request":
                            return ErrorCodes.RefreshTokenOAuthInvalidRequest;
                        case "invalid_client":
                            return ErrorCodes.RefreshTokenOAuthInvalidClient;
                        case "invalid_grant":
                            return ErrorCodes.RefreshTokenOAuthInvalidGrant;
                        case "unauthorized_client":
                            return ErrorCodes.RefreshTokenOAuthUnauthorizedClient;
                        case "unsupported_grant_type":
                            return ErrorCodes.RefreshTokenOAuthUnsupportedGrantType;
                        default:
                            return ErrorCodes.RefreshTokenHttpInvalidArgument;
                    }
                case HttpStatusCode.Unauthorized:
                    return ErrorCodes.RefreshTokenHttpUnauthenticated;
                case HttpStatusCode.Forbidden:
                    return ErrorCodes.RefreshTokenHttpPermissionDenied;
                case HttpStatusCode.TooManyRequests:
                    return ErrorCodes.RefreshTokenHttpResourceExhausted;
                case HttpStatusCode.ServiceUnavailable:
                    return ErrorCodes.RefreshTokenHttpUnavailable;
                default:
                    switch ((int)e.StatusCode / 100)
                    {
                        case 4:
                            return ErrorCodes.RefreshTokenHttp4xxError;
                        case 5:
                            return ErrorCodes.RefreshTokenHttp5xxError;
                        default:
                            return ErrorCodes.RefreshTokenUnknownError;
                    }
            }
        }

        /// <summary>
        /// Returns the shape of the body of the response returned by the Token Exchange API.
        /// </summary>
        internal static string GetJsonShape(string responseBody) => OAuthExchange.GetJsonShape(responseBody, keyValuePair =>
        {
            // Only the ID token entry is overridden, so the log shows its payload claim names with
            // placeholders instead of the token text.
            if (keyValuePair.Key == IdTokenKey)
            {
                // A value that is not a string or cannot be decoded throws here; the exception is
                // dropped and the entry gets the default placeholder.
                try
                {
                    return OAuthExchange.GetJsonShape(ExtractTokenFromJwtParts(
                        keyValuePair.Value.Value<string>().Split('.')));
                }
                catch {}
            }
            // Null tells OAuthExchange.GetJsonShape to use its default placeholder for this entry.
            return null;
        });

        // WebExceptionStatus values that indicate some kind of timeout.
        private static readonly System.Collections.Generic.IList<WebExceptionStatus> _timeoutStatuses =
            new[]
            {
                WebExceptionStatus.ReceiveFailure,
                WebExceptionStatus.Timeout,
            };
    }
}

namespace Google.Hpe.Service.Errors;

/// <summary>
/// What went wrong, as error codes tell it: startup (1xx), access tokens (2xx), refresh tokens (3xx) and
/// sign-in in the browser (4xx).
/// </summary>
public enum ErrorType
{
    None = 0,
    AccessTokenStuckInInvalidState = 201,
    FailedToAccessUserAppDataDirectory = 101,
    FailedToCreateLogDirectory = 102,
    FailedToMarkFileAsSparse = 103,
    FailedToStartClient = 104,
    FstOAuthCantOpenUrl = 401,
    FstOAuthEmptyResponse = 402,
    FstOAuthMalformattedResponse = 403,
    FstOAuthMissingAuthCode = 404,
    FstOAuthReceivedHttps = 405,
    FstOAuthStateMismatch = 406,
    FstOAuthUnknownErrorPresent = 407,
    RefreshTokenHttp = 301,
    RefreshTokenHttp4xxError = 323,
    RefreshTokenHttp5xxError = 324,
    RefreshTokenHttpInvalidArgument = 302,
    RefreshTokenHttpPermissionDenied = 303,
    RefreshTokenHttpResourceExhausted = 304,
    RefreshTokenHttpUnauthenticated = 305,
    RefreshTokenHttpUnavailable = 306,
    RefreshTokenInvalidEmail = 307,
    RefreshTokenMalformattedIdToken = 308,
    RefreshTokenMalformattedResponse = 309,
    RefreshTokenMissingAccessToken = 310,
    RefreshTokenMissingExpiration = 311,
    RefreshTokenMissingIdToken = 312,
    RefreshTokenMissingRefreshToken = 313,
    RefreshTokenOAuthInvalidClient = 314,
    RefreshTokenOAuthInvalidGrant = 315,
    RefreshTokenOAuthInvalidRequest = 316,
    RefreshTokenOAuthUnauthorizedClient = 317,
    RefreshTokenOAuthUnsupportedGrantType = 318,
    RefreshTokenSendFailure = 319,
    RefreshTokenSslTlsConnectionFailure = 320,
    RefreshTokenTimeout = 321,
    RefreshTokenUnknownError = 322,
    RequiredClientFilesMissing = 105,
    UnableToPrepareUserData = 106,
}

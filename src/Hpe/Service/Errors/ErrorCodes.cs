namespace Google.Hpe.Service.Errors;

/// <summary>
/// The program's error codes.
/// </summary>
public static class ErrorCodes
{
    public static readonly ErrorCode AccessTokenStuckInInvalidState = new(ErrorType.AccessTokenStuckInInvalidState);
    public static readonly ErrorCode FailedToAccessUserAppDataDirectory = new(ErrorType.FailedToAccessUserAppDataDirectory);
    public static readonly ErrorCode FailedToCreateLogDirectory = new(ErrorType.FailedToCreateLogDirectory);
    public static readonly ErrorCode FailedToMarkFileAsSparse = new(ErrorType.FailedToMarkFileAsSparse);
    public static readonly ErrorCode FailedToStartClient = new(ErrorType.FailedToStartClient);
    public static readonly ErrorCode FstOAuthCantOpenUrl = new(ErrorType.FstOAuthCantOpenUrl);
    public static readonly ErrorCode FstOAuthEmptyResponse = new(ErrorType.FstOAuthEmptyResponse);
    public static readonly ErrorCode FstOAuthMalformattedResponse = new(ErrorType.FstOAuthMalformattedResponse);
    public static readonly ErrorCode FstOAuthMissingAuthCode = new(ErrorType.FstOAuthMissingAuthCode);
    public static readonly ErrorCode FstOAuthReceivedHttps = new(ErrorType.FstOAuthReceivedHttps);
    public static readonly ErrorCode FstOAuthStateMismatch = new(ErrorType.FstOAuthStateMismatch);
    public static readonly ErrorCode FstOAuthUnknownErrorPresent = new(ErrorType.FstOAuthUnknownErrorPresent);
    public static readonly ErrorCode RefreshTokenHttp = new(ErrorType.RefreshTokenHttp);
    public static readonly ErrorCode RefreshTokenHttp4xxError = new(ErrorType.RefreshTokenHttp4xxError);
    public static readonly ErrorCode RefreshTokenHttp5xxError = new(ErrorType.RefreshTokenHttp5xxError);
    public static readonly ErrorCode RefreshTokenHttpInvalidArgument = new(ErrorType.RefreshTokenHttpInvalidArgument);
    public static readonly ErrorCode RefreshTokenHttpPermissionDenied = new(ErrorType.RefreshTokenHttpPermissionDenied);
    public static readonly ErrorCode RefreshTokenHttpResourceExhausted = new(ErrorType.RefreshTokenHttpResourceExhausted);
    public static readonly ErrorCode RefreshTokenHttpUnauthenticated = new(ErrorType.RefreshTokenHttpUnauthenticated);
    public static readonly ErrorCode RefreshTokenHttpUnavailable = new(ErrorType.RefreshTokenHttpUnavailable);
    public static readonly ErrorCode RefreshTokenInvalidEmail = new(ErrorType.RefreshTokenInvalidEmail);
    public static readonly ErrorCode RefreshTokenMalformattedIdToken = new(ErrorType.RefreshTokenMalformattedIdToken);
    public static readonly ErrorCode RefreshTokenMalformattedResponse = new(ErrorType.RefreshTokenMalformattedResponse);
    public static readonly ErrorCode RefreshTokenMissingAccessToken = new(ErrorType.RefreshTokenMissingAccessToken);
    public static readonly ErrorCode RefreshTokenMissingExpiration = new(ErrorType.RefreshTokenMissingExpiration);
    public static readonly ErrorCode RefreshTokenMissingIdToken = new(ErrorType.RefreshTokenMissingIdToken);
    public static readonly ErrorCode RefreshTokenMissingRefreshToken = new(ErrorType.RefreshTokenMissingRefreshToken);
    public static readonly ErrorCode RefreshTokenOAuthInvalidClient = new(ErrorType.RefreshTokenOAuthInvalidClient);
    public static readonly ErrorCode RefreshTokenOAuthInvalidGrant = new(ErrorType.RefreshTokenOAuthInvalidGrant);
    public static readonly ErrorCode RefreshTokenOAuthInvalidRequest = new(ErrorType.RefreshTokenOAuthInvalidRequest);
    public static readonly ErrorCode RefreshTokenOAuthUnauthorizedClient = new(ErrorType.RefreshTokenOAuthUnauthorizedClient);
    public static readonly ErrorCode RefreshTokenOAuthUnsupportedGrantType = new(ErrorType.RefreshTokenOAuthUnsupportedGrantType);
    public static readonly ErrorCode RefreshTokenSendFailure = new(ErrorType.RefreshTokenSendFailure);
    public static readonly ErrorCode RefreshTokenSslTlsConnectionFailure = new(ErrorType.RefreshTokenSslTlsConnectionFailure);
    public static readonly ErrorCode RefreshTokenTimeout = new(ErrorType.RefreshTokenTimeout);
    public static readonly ErrorCode RefreshTokenUnknownError = new(ErrorType.RefreshTokenUnknownError);
    public static readonly ErrorCode RequiredClientFilesMissing = new(ErrorType.RequiredClientFilesMissing);
    public static readonly ErrorCode UnableToPrepareUserData = new(ErrorType.UnableToPrepareUserData);
}

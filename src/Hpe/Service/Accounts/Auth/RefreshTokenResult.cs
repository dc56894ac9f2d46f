/*
 * Carries either the tokens and email from a successful exchange or an ErrorCode. The error
 * constructor leaves the tokens and email at default, and the success constructor leaves ErrorCode
 * at default, so which constructor built the struct decides which members hold values.
 */
using Google.Hpe.Service.V1;
using Google.Hpe.Service.Errors;

namespace Google.Hpe.Service.Accounts.Auth
{
    /// <summary>
    /// A convenience type for parsing the na Oauth response body into concrete tokens.
    /// </summary>
    public struct RefreshTokenResult
    {
        internal RefreshTokenResult(ErrorCode errorCode)
        {
            ErrorCode = errorCode;
            RefreshToken = default;
            AccessToken = default;
            Email = default;
        }
        internal RefreshTokenResult(RefreshToken refreshToken, AccessToken accessToken, string email)
        {
            ErrorCode = default;
            RefreshToken = refreshToken;
            AccessToken = accessToken;
            Email = email;
        }
        internal RefreshToken RefreshToken { get; }
        internal AccessToken AccessToken { get; }
        internal string Email { get; }
        internal ErrorCode ErrorCode { get; }
    }
}

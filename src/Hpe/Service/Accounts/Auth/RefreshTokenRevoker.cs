/*
 * Revokes a refresh token by posting it to a revoke URL taken from Phenotype flags. The URL is
 * read from the flags controller once the phenotype module is active. The token is appended as a
 * "token" query parameter and the form body is left empty. When no URL is configured the request
 * is not sent and false is returned.
 */
using System.Threading.Tasks;
using System.Net.Http;
using System.Collections.Generic;
using System.Linq;
using Google.Hpe.Service.Util;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Hpe.Scoping;
using Google.Play.Games.Logging;
using Google.Play.Games.Service.Phenotype;

namespace Google.Hpe.Service.Accounts.Auth
{
    /// <summary>
    /// Revokes refresh tokens using the OAuth 2.0 revocation endpoint.
    /// https://developers.google.com/identity/protocols/oauth2/native-app#tokenrevoke
    /// </summary>
    public class RefreshTokenRevoker : ScopeHosted, IRefreshTokenRevoker
    {
        private readonly IPhenotypeModule _phenotypeModule;
        private readonly IHttpRequestManager _httpRequestManager;

        private static readonly Logger _log = Logger.ForEnclosingType();

        /// <summary>
        /// Instantiates <see cref="RefreshTokenRevoker"/>.
        /// </summary>
        /// <param name="httpRequestManager">The <see cref="HttpRequestManager"/> used for making HTTP requests.</param>
        /// <param name="phenotypeModule">The <see cref="PhenotypeModule"/> for accessing Phenotype flags.</param>
        public RefreshTokenRevoker(IHttpRequestManager httpRequestManager, IPhenotypeModule phenotypeModule) : base(null)
        {
            _httpRequestManager = Require.NotNull(httpRequestManager);
            _phenotypeModule = Require.NotNull(phenotypeModule);
        }

        public async Task<bool> RevokeAsync(string refreshToken)
        {
            // The URL is read from the current flags on every call, so a flag change applies to
            // the next revocation.
            string revokeUrl = await WhenActive(_phenotypeModule.FlagsController).BlockingReturn(
                flagsController => flagsController.Flags.AuthFeature.RevokeTokenUrl);

            if (string.IsNullOrEmpty(revokeUrl))
            {
                _log.Warn($"Cannot revoke: Revoke URL is empty.");
                return false;
            }

            // The handler only pulls out the status code for the log line below; this method does
            // not catch exceptions from the request, and it returns true once the request
            // completes.
            var statusCode = await _httpRequestManager.SendPostUrlEncodedAsync(
                revokeUrl + "?token=" + refreshToken,
                Enumerable.Empty<KeyValuePair<string, string>>(),
                response => Task.FromResult(response.StatusCode));

            _log.Info($"Successfully revoked refresh token (HTTP status {(int)statusCode})");
            return true;
        }
    }
}

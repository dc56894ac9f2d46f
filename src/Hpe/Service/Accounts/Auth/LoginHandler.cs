/*
 * Runs a browser-based OAuth sign-in with PKCE. It builds an authorization URL carrying a random
 * state and code challenge, opens it in the default browser, and listens on a localhost socket for
 * the redirect. The browser's request is checked against the per-attempt OAuthRequestState, and
 * the browser is sent on either to a success page or into a fresh attempt. The auth code is then
 * exchanged for refresh and access tokens, which go to the caller's callback. OnActivatingAsync
 * must run before any flow starts, because it supplies the flags controller and recorder logger
 * that the flow methods dereference.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts.Logging;
using Google.Hpe.Service.Errors;
using Google.Hpe.Service.Util;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Recorder.API;
using Google.Play.Games.Service.Phenotype;
using Logger = Google.Play.Games.Logging.Logger;

#nullable enable

namespace Google.Hpe.Service.Accounts.Auth
{
    public sealed partial class LoginHandler : Scope, ILoginHandlerTestInterface, ILoginHandler, IDisposable
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        /// <summary>
        /// Receives the tokens and email from a successful code exchange;
        /// OnOAuthResponseReceivedAsync invokes it only after the exchange returns no error code.
        /// </summary>
        public delegate void RefreshTokenCallback(RefreshToken refreshToken, AccessToken accessToken, string email);

        public enum SetForegroundWindowDescriptor
        {
            Browser = 1,
            Client = 2,
        }

        // The client secret used for installed applications is not confidential:
        //   https://developers.google.com/identity/protocols/oauth2/native-app
        private const string ThrowAwayDeviceIdPrefix = "BSTAR-";
        /// <summary>
        /// Added to the configured scopes only in the authorization URL, not in the scope list sent
        /// with the token exchange; Union drops it if the configured list already holds it.
        /// </summary>
        private const string FlexibleApiAuthScope = "https://www.googleapis.com/auth/flexible-api";
        /// <summary>
        /// Where the browser is redirected after a valid response when the SigninSuccessUrl flag is
        /// null.
        /// </summary>
        private const string DefaultSigninSuccessUrl = "https://play.google.com/auth/signin/success";
        private readonly IHttpRequestManager _httpRequestManager;
        private readonly IClock _clock;
        private readonly ISocketManager _socketManager;
        private readonly IProcessUtil _processUtil;
        private readonly MutableObservable<ErrorCode?> _errorState;
        private readonly IRecorderModule _recorderModule;
        private readonly DefaultAccessTokenScopes _defaultAccessTokenScopes;
        private readonly IAccountsDetailsProvider _accountsDetailsProvider;
        private readonly IPhenotypeModule _phenotypeModule;
        /// <summary>
        /// Null until OnActivatingAsync runs, which is why the flow methods use the null-forgiving
        /// operator on it.
        /// </summary>
        private IPhenotypeFlagsController? _phenotypeFlagsController;
        private IRecorderLogger? _recorderLogger;
        /// <summary>
        /// Returned again when a listener is still open, so repeated begin calls hand out the same
        /// URL with the same state and challenge instead of a new one.
        /// </summary>
        private string? _lastAuthUrl;

        // Updated each time an OAuth response is received.
        private Task? _handlingOAuthResponseTaskForTesting;

        /// <summary>
        /// Public entry point that uses a real ProcessUtil and the configuration provider's default
        /// scopes, delegating to the internal constructor that accepts injected versions.
        /// </summary>
        public LoginHandler(
            IRecorderModule recorderModule,
            IPhenotypeModule phenotypeModule,
            IHttpRequestManager httpRequestManager,
            IClock clock,
            ISocketManager socketManager,
            IAccountsDetailsProvider accountsDetailsProvider,
            MutableObservable<ErrorCode?> errorState,
            IBssConfigurationProvider bssConfigurationProvider
        ) : this(
            recorderModule,
            phenotypeModule,
            httpRequestManager,
            clock,
            socketManager,
            accountsDetailsProvider,
            new ProcessUtil(),
            errorState,
            bssConfigurationProvider.DefaultAccessTokenScopes
        )
        {
        }

        internal LoginHandler(
            IRecorderModule recorderModule,
            IPhenotypeModule phenotypeModule,
            IHttpRequestManager httpRequestManager,
            IClock clock,
            ISocketManager socketManager,
            IAccountsDetailsProvider accountDetailsProvider,
            IProcessUtil processUtil,
            MutableObservable<ErrorCode?> errorState,
            DefaultAccessTokenScopes defaultAccessTokenScopes
        )
        {
            // Every dependency except the scopes value is null-checked here, so later methods
            // dereference these fields without checks.
            _recorderModule = Require.NotNull(recorderModule);
            _httpRequestManager = Require.NotNull(httpRequestManager);
            _clock = Require.NotNull(clock);
            _socketManager = Require.NotNull(socketManager);
            _processUtil = Require.NotNull(processUtil);
            _errorState = Require.NotNull(errorState);
            _defaultAccessTokenScopes = defaultAccessTokenScopes;
            _phenotypeModule = Require.NotNull(phenotypeModule);
            _accountsDetailsProvider = Require.NotNull(accountDetailsProvider);
        }

        protected override async Task OnActivatingAsync()
        {
            // Both fields are filled only here; starting a flow before activation would
            // dereference null in BeginBrowserAuthFlow and the token exchange.
            _phenotypeFlagsController =
                await AddGuardiansAsync(_phenotypeModule.FlagsController);
            _recorderLogger = _recorderModule.GlobalRecorderLogger;
        }

        Task? ILoginHandlerTestInterface.HandlingOAuthResponseTask
        {
            get { return _handlingOAuthResponseTaskForTesting; }
        }

        // Returns the query parameters of an HTTP GET request line, or null if the passed string
        // does not contain any.
        internal static NameValueCollection? GetHttpRequestParams(string request)
        {
            // Matching may throw on unexpected input; the caller protects against a null return
            // value.
            Match? urlRegexMatch = null;
            try
            {
                // Only a GET request line whose path is "/?" followed by a query matches; for
                // example "GET /?code=abc&state=xyz HTTP/1.1\r\n" captures "code=abc&state=xyz",
                // while a request for another path fails to match.
                urlRegexMatch = Regex.Match(request, "^GET /\\?(.*) HTTP/[0-9.]+\\r\\n");
            }
            catch
            {
            }

            if (urlRegexMatch?.Success != true)
            {
                // Masks the request before logging by replacing upper-case letters, lower-case
                // letters, digits and non-ASCII characters with placeholders, so the shape is kept
                // but values such as an auth code are not; "GET /?code=4aB" becomes "AAA
                // /?aaaa=0aA". A null request is treated as empty.
                request = Regex.Replace(request ?? "", "[A-Z]", "A");
                request = Regex.Replace(request, "[a-z]", "a");
                request = Regex.Replace(request, "[0-9]", "0");
                request = Regex.Replace(request, "[^\\u0000-\\u007F]", "X");
                _log.Error($"Couldn't find URL params in FST OAuth response:\n{request}");
                return null;
            }

            string argsPart = urlRegexMatch.Groups[1].Value;
            if (string.IsNullOrEmpty(argsPart))
            {
                _log.Error($"Empty URL params in FST OAuth response");
                return null;
            }

            // ParseQueryString URL-decodes the values; a key that appears more than once reads
            // back as its values joined by commas.
            return HttpUtility.ParseQueryString(argsPart);
        }

        // There are four ways the sign-in flow can conclude:
        //   - signInFinishingCallback - sign in succeeded, app shows post-sign-in screen
        //   - refreshTokenCallback    - sign in succeeded, app restarted
        //   - timeoutAction           - session timed out
        //   - exception thrown        - should never happen, do not rely on it
        public string? BeginOAuthFlow(Action signInFinishingCallback,
            RefreshTokenCallback? refreshTokenCallback, Action? timeoutAction, string email = "")
        {
            // The URL is returned even if the browser fails to open, because TryLaunchBrowser logs
            // launch failures instead of throwing.
            var url = BeginBrowserAuthFlow(signInFinishingCallback, refreshTokenCallback, timeoutAction, email);
            TryLaunchBrowser(url);
            return url;
        }

        private void TryLaunchBrowser(string? authUrl)
        {
            // Recorded before the launch so that an attempt is logged even when starting the
            // browser throws.
            _recorderLogger.LogInstantEventWithDescriptor(BattlestarEventCode.BattlestarBssFstOAuthOpeningUrl,
                (int)BssOpenOAuthUrlCodePath.BssAuthStartupFinishing,
                _accountsDetailsProvider.GetRecordDetailsWithAccountsDetails());

            Process p;
            bool tookForeground;
            try
            {
                // A failed launch is logged and recorded as an error event, then the method
                // returns without rethrowing; the localhost listener set up earlier stays open.
                p = LaunchBrowserProcess(authUrl, out tookForeground);
            }
            catch (Exception e)
            {
                _log.Error($"{e:full}");
                _recorderLogger.LogInstantEventWithDescriptor(
                    BattlestarEventCode.BattlestarServiceErrorIdentifier,
                    (int)ErrorCodes.FstOAuthCantOpenUrl.ErrorType,
                    _accountsDetailsProvider.GetRecordDetailsWithAccountsDetails());
                return;
            }

            var exeName = "(unknown)";
            try
            {
                // Reading the process name can throw, so the log falls back to "(unknown)" rather
                // than failing after the browser has already opened.
                exeName = p.ProcessName;
            }
            catch
            {
            }

            if (tookForeground)
            {
                _log.Info($"Opened OAuth flow in {exeName} browser");
            }
            else
            {
                _log.Warn($"Unable to bring {exeName} browser window into foreground",
                    $"to complete OAuth flow");
                _recorderLogger.LogInstantEventWithDescriptor(
                    BattlestarEventCode.BattlestarBssFstOAuthSetForegroundImpossible, 1,
                    _accountsDetailsProvider.GetRecordDetailsWithAccountsDetails());
            }
        }

        private Process LaunchBrowserProcess(string? authUrl, out bool tookForeground)
        {
            // With UseShellExecute the URL is handed to the shell, which opens it with the default
            // handler instead of treating it as an executable path.
            var pi = new ProcessStartInfo { FileName = authUrl, UseShellExecute = true };
            return _processUtil.StartWithFocus(pi, out tookForeground);
        }

        // Either
        //   - sets up a new listener and returns a newly-created auth url
        //   - if an existing listener is already open, extends that listener's timeout and
        //     returns the previous-created auth url
        private string? BeginBrowserAuthFlow(
            Action signInFinishingCallback,
            RefreshTokenCallback? refreshTokenCallback,
            Action? timeoutAction,
            string loginHint = ""
        )
        {
            // When a listener is already open, no new state is created, so the URL returned must
            // be the one whose state and challenge that listener's callbacks will validate
            // against.
            if (_socketManager.ExtendListenIfOpen())
            {
                return _lastAuthUrl;
            }

            // The callbacks below capture this instance, so each incoming response is checked
            // against the state and verifier embedded in the URL built from it.
            var requestState = new OAuthRequestState();

            var signInRecordDetails = new RecordDetails
            {
                BssSignInDetails = new BssSignInDetails { IsReauthentication = !string.IsNullOrEmpty(loginHint) }
            };
            _recorderLogger.LogInstantEvent(BattlestarEventCode.BattlestarBssFstOAuthInitialLoginAttempt,
                _accountsDetailsProvider.GetRecordDetailsWithAccountsDetails(signInRecordDetails));
            // The message handler starts the async processing without awaiting it, keeping the
            // task only for tests; the second lambda runs when the listener times out.
            _socketManager.ListenOnLocalhost(
                (message, responseCallback) =>
                {
                    _handlingOAuthResponseTaskForTesting = OnOAuthResponseReceivedAsync(
                        requestState,
                        message,
                        timeoutAction,
                        responseCallback,
                        signInFinishingCallback,
                        refreshTokenCallback,
                        loginHint);
                },
                () =>
                {
                    _log.Info($"Timed out waiting for auth response");
                    _recorderLogger.LogInstantEvent(BattlestarEventCode.BattlestarBssFstOAuthSigninTimeout,
                        _accountsDetailsProvider.GetRecordDetailsWithAccountsDetails(signInRecordDetails));
                    timeoutAction?.Invoke();
                }
            );

            // Read after the listener starts because this is the redirect_uri; the token exchange
            // sends the same value again, and it has to match.
            requestState.LocalhostUrl = _socketManager.GetLocalhostUrl();

            // A new random device id is made for each new listener, so repeated attempts do not
            // share one.
            string throwAwayDeviceId = ThrowAwayDeviceIdPrefix + Guid.NewGuid();

            var scopes = OAuthExchange.AccessTokenScopesList(_phenotypeFlagsController!,
                _defaultAccessTokenScopes.Scopes).Union(new[] { FlexibleApiAuthScope }).ToArray();

            // The scopes are joined with spaces and then URL-encoded; login_hint is appended only
            // for a non-empty email, the same test that marks the attempt as a reauthentication in
            // the recorded details.
            var authUrl = string.Format(
                Properties.Settings.Default.SignInPageUrl + "?response_type=code&prompt=consent&access_type=offline" +
                "&client_id=CLIENT_ID_PLACEHOLDER.apps.googleusercontent.com" +
                "&device_type=windows" +
                "&device_id={0}" + "&scope={1}" + "&redirect_uri={2}" +
                "&code_challenge={3}" + "&code_challenge_method=S256" +
                "&state={4}",
                throwAwayDeviceId,
                WebUtility.UrlEncode(string.Join(" ", scopes)),
                WebUtility.UrlEncode(requestState.LocalhostUrl),
                requestState.CodeChallenge,
                requestState.AuthCodeState) + (!string.IsNullOrEmpty(loginHint)
                    ? string.Format(CultureInfo.InvariantCulture, "&login_hint={0}", WebUtility.UrlEncode(loginHint))
                    : "");

            _log.Info($"Beginning auth flow");
            _lastAuthUrl = authUrl;
            return _lastAuthUrl;
        }

        private async Task OnOAuthResponseReceivedAsync(
            OAuthRequestState requestState,
            string message,
            Action? timeoutAction,
            SocketManager.ResponseCallback responseCallback,
            Action signInFinishingCallback,
            RefreshTokenCallback? refreshTokenCallback,
            string email = ""
        )
        {
            var signInRecordDetails = new RecordDetails
            {
                BssSignInDetails = new BssSignInDetails { IsReauthentication = !string.IsNullOrEmpty(email) }
            };
            _log.Info($"Received auth response");
            var authCode = "";
            // authCode is set through the ref parameter only once validation reaches the code
            // check; it stays empty on earlier failures.
            LoginResult loginResult = ValidateOauthResponse(requestState, message, ref authCode);
            // Both a denied consent (TryAgain) and an invalid response answer the browser with a
            // 302 to the URL from BeginBrowserAuthFlow, so the user lands on a sign-in page again
            // rather than an error.
            if (loginResult.ResultType == LoginResultType.Error ||
                loginResult.ResultType == LoginResultType.TryAgain)
            {
                LogAndUpdateLoginError(loginResult.ErrorCode, BattlestarEventCode.BattlestarBssFstOAuthReceiveError,
                    _accountsDetailsProvider.GetRecordDetailsWithAccountsDetails(signInRecordDetails));

                // Redirect the browser into another sign-in flow.
                responseCallback(
                    "HTTP/1.1 302 Found\r\n" +
                    "Location: " + BeginBrowserAuthFlow(signInFinishingCallback, refreshTokenCallback, timeoutAction, email) + "\r\n\r\n");

                return;
            }

            _recorderLogger.LogInstantEvent(BattlestarEventCode.BattlestarBssFstOAuthReceiveSuccess,
                _accountsDetailsProvider.GetRecordDetailsWithAccountsDetails(signInRecordDetails));

            // The browser is redirected before the token exchange, so the user sees the success
            // page even if the exchange later fails.
            responseCallback("HTTP/1.1 302 Found\r\n" +
                "Location: " + (_phenotypeFlagsController!.Flags.AuthFeature.SigninSuccessUrl ??
                    DefaultSigninSuccessUrl) + "\r\n\r\n");

            // Runs before the exchange so the app can show its post-sign-in screen while tokens
            // are fetched; if the exchange then fails, the error is only logged and
            // refreshTokenCallback is never called.
            signInFinishingCallback.Invoke();

            _recorderLogger.LogInstantEvent(BattlestarEventCode.BattlestarBssFstOAuthRefreshAttempt,
                _accountsDetailsProvider.GetRecordDetailsWithAccountsDetails(signInRecordDetails));

            RefreshTokenResult result = await ObtainNewRefreshTokenAsync(requestState, authCode);
            if (result.ErrorCode != null)
            {
                LogAndUpdateLoginError(result.ErrorCode, BattlestarEventCode.BattlestarBssFstOAuthRefreshError,
                    _accountsDetailsProvider.GetRecordDetailsWithAccountsDetails(signInRecordDetails));
                return;
            }

            // Invoked with the null-forgiving operator although the parameter is nullable; this
            // line is reached only when the exchange returned no error code.
            refreshTokenCallback!.Invoke(
                result.RefreshToken, result.AccessToken, result.Email);

            _recorderLogger.LogInstantEvent(BattlestarEventCode.BattlestarBssFstOAuthRefreshSuccess,
                _accountsDetailsProvider.GetRecordDetailsWithAccountsDetails(signInRecordDetails));
        }

        /// <summary>
        /// Checks run in order: empty message, TLS bytes, unparseable request, an error parameter,
        /// state mismatch, then a missing code. The first failure decides the result.
        /// </summary>
        private LoginResult ValidateOauthResponse(OAuthRequestState requestState, string message,
            ref string authCode)
        {
            if (string.IsNullOrEmpty(message))
            {
                return new LoginResult {ResultType = LoginResultType.Error, 
                    ErrorCode = ErrorCodes.FstOAuthEmptyResponse};
            }

            // A TLS handshake record starts with byte 0x16, meaning the browser tried to speak
            // HTTPS to the plain HTTP listener
            const string TLS_HANDSHAKE_BYTE = "\x16";
            if (message.StartsWith(TLS_HANDSHAKE_BYTE, StringComparison.Ordinal))
            {
                return new LoginResult(LoginResultType.Error, ErrorCodes.FstOAuthReceivedHttps);
            }

            NameValueCollection? requestInput = GetHttpRequestParams(message);

            if (requestInput == null)
            {
                return new LoginResult(LoginResultType.Error, ErrorCodes.FstOAuthMalformattedResponse);
            }

            string? error = requestInput["error"];
            if (!string.IsNullOrEmpty(error))
            {
                // A denied consent is not treated as a failure: TryAgain carries no error code and
                // sends the user back to sign in.
                if (error == "access_denied")
                {
                    _log.Info($"Returning user to account select screen");
                    return new LoginResult(LoginResultType.TryAgain);
                }

                _log.Error($"Error retrieving auth code: error present in message: {error}");
                return new LoginResult(LoginResultType.Error, ErrorCodes.FstOAuthUnknownErrorPresent);
            }

            string? responseState = requestInput["state"];
            // An exact string comparison; a response without a state reads as null and therefore
            // mismatches. The log reports only the state's length and the parameter names, never
            // their values.
            if (responseState != requestState.AuthCodeState)
            {
                _log.Error($"received non-matching auth code state [{responseState?.Length} chars].",
                    $"Params present: {string.Join(",", requestInput.AllKeys)}");
                return new LoginResult(LoginResultType.Error, ErrorCodes.FstOAuthStateMismatch);
            }

            // A missing code parameter reads as null despite the null-forgiving operator, and the
            // check below turns that into FstOAuthMissingAuthCode.
            authCode = requestInput["code"]!;
            if (string.IsNullOrEmpty(authCode))
            {
                return new LoginResult(LoginResultType.Error, ErrorCodes.FstOAuthMissingAuthCode);
            }

            _log.Info($"Auth code received");
            return new LoginResult(LoginResultType.Success);
        }

        // This method is assumed to catch all exceptions thrown beneath it
        private Task<RefreshTokenResult> ObtainNewRefreshTokenAsync(OAuthRequestState requestState,
            string authCode)
        {
            // LocalhostUrl may still be null here; the overload skips redirect_uri and
            // code_verifier when they are null or empty.
            return ObtainNewRefreshTokenAsync(authCode, requestState.LocalhostUrl, requestState.CodeVerifier);
        }

        /// <summary>
        /// Also callable with only a code, in which case redirect_uri and code_verifier are left
        /// out of the form. The scope list here omits the flexible-api scope that the authorization
        /// URL adds.
        /// </summary>
        public async Task<RefreshTokenResult> ObtainNewRefreshTokenAsync(string authCode, string localhostUrl="", string codeVerifier="")
        {
            var scopes = OAuthExchange.AccessTokenScopesList(_phenotypeFlagsController!,
                _defaultAccessTokenScopes.Scopes);

            var content = new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code",
                ["client_id"] = "CLIENT_ID_PLACEHOLDER.apps.googleusercontent.com",
                // https://developers.google.com/identity/protocols/oauth2/native-app
                // "clients will not be able to keep the client secrets confidential in their
                // hardcoded form."
                ["client_secret"] = "CLIENT_SECRET_PLACEHOLDER",
                ["code"] = authCode,
                ["scope"] = string.Join(" ", scopes)
            };

            if (!string.IsNullOrEmpty(localhostUrl))
            {
                content["redirect_uri"] = localhostUrl;
            }

            if (!string.IsNullOrEmpty(codeVerifier))
            {
                content["code_verifier"] = codeVerifier;
            }

            string response;
            try
            {
                _log.Info($"Attempting to obtain a refresh token");
                response = await OAuthExchange.ExchangeTokenAsync(content, _httpRequestManager,
                    _phenotypeFlagsController!);
            }
            catch (Exception e)
            {
                _log.Error($"Refresh token error: {OAuthExchange.GetErrorLogMessage(e)}");
                // Any exception from the exchange becomes an error result, so awaiting callers see
                // a failure only through ErrorCode.
                return RefreshTokenParser.GetErrorResult(e);
            }

            var parsed = RefreshTokenParser.ParseRefreshToken(response, _clock);
            if (parsed.ErrorCode != null)
            {
                // On a parse failure only the output of GetJsonShape is logged, not the raw
                // response text.
                _log.Error($"Refresh token response shape: {RefreshTokenParser.GetJsonShape(response)}");
            }

            return parsed;
        }

        public void Dispose()
        {
            // Disposing the socket manager ends any open localhost listener along with this
            // handler.
            _socketManager.Dispose();
        }

        public Scope AsScope()
        {
            return this;
        }

        /// <summary>
        /// ErrorCode stays null for Success and TryAgain; only Error results carry one.
        /// </summary>
        private readonly record struct LoginResult(LoginResultType ResultType, ErrorCode? ErrorCode = null);

        private enum LoginResultType
        {
            Success = 0,
            TryAgain = 1,
            Error = 2,
        }

        // Per-request state values for one OAuth attempt
        private class OAuthRequestState
        {
            /// <summary>
            /// One static generator is shared by every request state.
            /// </summary>
            private static readonly RNGCryptoServiceProvider _rngCryptoServiceProvider = new RNGCryptoServiceProvider();

            // Set in BeginBrowserAuthFlow
            internal string? LocalhostUrl { get; set; }

            // CSRF protection; URL-safe base64
            internal string AuthCodeState { get; }

            // PKCE code verifier, sent when exchanging the auth code for tokens
            internal string CodeVerifier { get; }

            // SHA-256 of the code verifier, sent with the auth request
            internal string CodeChallenge { get; }

            internal OAuthRequestState()
            {
                // Requests 30 characters, which becomes 22 random bytes because 30 * 3 / 4 uses
                // integer division.
                AuthCodeState = CreateRandomBase64(30);
                // Requests 101 characters, which becomes 75 bytes because 303 / 4 truncates; 75
                // bytes encode to exactly 100 base64 characters, inside the 43 to 128 length that
                // PKCE allows for a verifier.
                CodeVerifier = CreateRandomBase64(101);
                // Derived from the verifier, so the exchange can prove it holds the verifier that
                // matches the challenge sent in the URL with method S256.
                CodeChallenge = CreateCodeChallenge(CodeVerifier);
            }

            private static string CreateRandomBase64(int desiredNumberOfBase64Characters)
            {
                // Integer division rounds the byte count down, so the encoded string can be
                // slightly shorter than requested.
                byte[] bytes = new byte[desiredNumberOfBase64Characters * 3 / 4];
                _rngCryptoServiceProvider.GetBytes(bytes);
                return HttpRequestManager.UrlEncodedBase64FromBytes(bytes);
            }

            private static string CreateCodeChallenge(string codeVerifier)
            {
                using var sha256 = SHA256.Create();
                // The challenge is the SHA-256 hash of the verifier's ASCII bytes, 32 bytes,
                // encoded with the same URL-safe base64 as the verifier.
                return HttpRequestManager.UrlEncodedBase64FromBytes(sha256.ComputeHash(Encoding.ASCII.GetBytes(codeVerifier)));
            }
        }
    }
}

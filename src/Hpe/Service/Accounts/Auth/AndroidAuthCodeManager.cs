/*
 * Exchanges a refresh token for an Android auth code by posting a JSON body and reading the
 * "token" field from the reply. It retries until it succeeds, is cancelled, or gets an HTTP error
 * that OAuthExchange deems non-retryable. Retries back off exponentially, capped at one hour.
 * While the network is down the loop instead waits for it to return, then restarts the backoff
 * from the first attempt. The start, the success and each unsuccessful exit record an instant
 * event, and the result struct tells the caller whether the error sets ForceSignIn.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Service.Accounts.Logging;
using Google.Hpe.Service.Util;
using static Google.Hpe.Service.Util.HttpRequestManager;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.Recorder.API;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Google.Hpe.Service.Accounts.Auth
{
    public class AndroidAuthCodeManager : IAndroidAuthCodeManagerTestInterface, IAndroidAuthCodeManager
    {
        /// <summary>
        /// Cap on the backoff delay of 2^(attempt-2) seconds: attempt 13 waits 2048 s, and from
        /// attempt 14 the delay would pass 3600 s, so it waits exactly one hour.
        /// </summary>
        internal static readonly TimeSpan MaxWaitDelay = TimeSpan.FromHours(1.0);
        private static readonly Logger _log = Logger.ForEnclosingType();
        private const string AndroidClientId = "ANDROID_CLIENT_ID_PLACEHOLDER";
        private const string TokenExchangeDeviceType = "windows";
        private const int MaxRetryAttempts = int.MaxValue;
        private readonly IRecorderModule _recorderModule;
        private readonly IHttpRequestManager _httpRequestManager;
        private readonly ISystemEventsListener _systemEventsListener;
        private readonly IAccountsDetailsProvider _accountsDetailsProvider;
        /// <summary>
        /// Used for the wait between attempts; the public constructor passes Task.Delay, and the
        /// internal one lets a caller supply another wait function.
        /// </summary>
        private readonly Func<TimeSpan, CancellationToken, Task> _delayBeforeNextAttempt;
        /// <summary>
        /// Last network wait started by the retry loop, readable only through the test interface;
        /// it starts completed, so awaiting it before any outage returns at once.
        /// </summary>
        private Task _waitingForNetworkTask = Task.CompletedTask;

        public AndroidAuthCodeManager(IRecorderModule recorderModule, IHttpRequestManager httpRequestManager, ISystemEventsListener systemEventsListener, IAccountsDetailsProvider accountsDetailsProvider)
            : this(recorderModule, httpRequestManager, systemEventsListener, accountsDetailsProvider, Task.Delay)
        {
        }

        internal AndroidAuthCodeManager(IRecorderModule recorderModule, IHttpRequestManager httpRequestManager, ISystemEventsListener systemEventsListener, IAccountsDetailsProvider accountsDetailsProvider, Func<TimeSpan, CancellationToken, Task> delayBeforeNextAttempt)
        {
            this._recorderModule = Require.NotNull(recorderModule, null);
            this._httpRequestManager = Require.NotNull(httpRequestManager, null);
            this._systemEventsListener = Require.NotNull(systemEventsListener, null);
            this._delayBeforeNextAttempt = Require.NotNull(delayBeforeNextAttempt, null);
            this._accountsDetailsProvider = Require.NotNull(accountsDetailsProvider, null);
        }

        Task IAndroidAuthCodeManagerTestInterface.WaitingForNetworkTask => this._waitingForNetworkTask;

        public Task<AndroidAuthCodeResult> ObtainAndroidAuthCodeAsync(string refreshToken, string deviceId, CancellationToken cancellationToken)
        {
            return this.ObtainAndroidAuthCodeInternalAsync(this._recorderModule.GlobalRecorderLogger, refreshToken, deviceId, cancellationToken);
        }

        private async Task<AndroidAuthCodeResult> ObtainAndroidAuthCodeInternalAsync(IRecorderLogger recorderLogger, string refreshToken, string deviceId, CancellationToken cancellationToken)
        {
            string requestBody = "{\"refresh_token\":\"" + refreshToken + "\",\"device_type\":\"" + TokenExchangeDeviceType + "\",\"device_id\":\"" + deviceId + "\",\"client_id\":\"" + AndroidClientId + "\"}";
            recorderLogger.LogInstantEvent((BattlestarEventCode)30033, this._accountsDetailsProvider.GetRecordDetailsWithAccountsDetails());
            // Attempt 1 is sent at once; later attempts wait first, so attempt 2 waits 1 s,
            // attempt 3 waits 2 s and attempt 4 waits 4 s.
            int attempt = 1;
            while (attempt <= MaxRetryAttempts)
            {
                // Reset for each attempt and left null until the POST returns, so the shape
                // warning below fires only when a body was actually received.
                string responseBody = null;
                try
                {
                    if (attempt > 1)
                    {
                        double delaySeconds = Math.Pow(2.0, attempt - 2);
                        await this._delayBeforeNextAttempt(delaySeconds < AndroidAuthCodeManager.MaxWaitDelay.TotalSeconds ? TimeSpan.FromSeconds(delaySeconds) : AndroidAuthCodeManager.MaxWaitDelay, cancellationToken);
                    }
                    AndroidAuthCodeManager._log.Info($"Attempt {attempt} at obtaining an Android auth code");
                    responseBody = await this._httpRequestManager.SendPostJsonAsync<string>(Properties.Settings.Default.AndroidAuthCodeUrl, requestBody, response => response.Content.ReadAsStringAsync(), cancellationToken);
                    // A malformed body or missing token throws a plain Exception, which the
                    // general catch treats as retryable.
                    string result = this.ParseResponse(responseBody);
                    recorderLogger.LogInstantEvent((BattlestarEventCode)30034, this._accountsDetailsProvider.GetRecordDetailsWithAccountsDetails());
                    return new AndroidAuthCodeResult(result);
                }
                catch (OperationCanceledException)
                {
                    this.LogAttemptCanceled(recorderLogger);
                    throw;
                }
                catch (Exception ex)
                {
                    AndroidAuthCodeManager._log.Error($"Android auth code error: {OAuthExchange.GetErrorLogMessage(ex)}");
                    if (responseBody != null)
                        AndroidAuthCodeManager._log.Warn($"Android auth code response shape: {OAuthExchange.GetJsonShape(responseBody, null)}");
                    // Only an HTTP error response that OAuthExchange calls non-retryable ends the
                    // loop, with ForceSignIn set; transport faults and parse failures fall through
                    // to a retry.
                    if (ex is HttpErrorResponseException responseException && !OAuthExchange.IsRetryable(responseException))
                    {
                        recorderLogger.LogInstantEvent((BattlestarEventCode)30035, this._accountsDetailsProvider.GetRecordDetailsWithAccountsDetails());
                        return new AndroidAuthCodeResult(true);
                    }
                    if (!this._systemEventsListener.IsNetworkAvailable())
                    {
                        // This runs inside the catch block, so a cancellation thrown here leaves
                        // the method directly; that is why WaitForNetworkBeforeRetryAsync records
                        // the cancel event itself.
                        Task task = this.WaitForNetworkBeforeRetryAsync(recorderLogger, cancellationToken);
                        this._waitingForNetworkTask = task;
                        await task;
                        // Resetting to 1 sends the first request after the network returns with no
                        // delay and restarts the backoff at 1 s.
                        attempt = 1;
                    }
                    else
                        ++attempt;
                }
            }
            // Reached only if the counter passes MaxRetryAttempts; returns an error without
            // ForceSignIn.
            recorderLogger.LogInstantEvent((BattlestarEventCode)30035, this._accountsDetailsProvider.GetRecordDetailsWithAccountsDetails());
            return new AndroidAuthCodeResult(false);
        }

        /// <summary>
        /// Any failure here throws, so the caller's retry logic handles bad bodies the same way as
        /// failed requests.
        /// </summary>
        private string ParseResponse(string responseBody)
        {
            JObject jobject = JObjectUtils.TryParse(responseBody);
            if (jobject == null)
                throw new Exception("Malformatted android auth code response");
            string authCode = JObjectUtils.TryGetStringValue(jobject, "token");
            if (string.IsNullOrEmpty(authCode))
                throw new Exception("Missing android auth code in response");
            AndroidAuthCodeManager._log.Info($"Android auth code received");
            return authCode;
        }

        /// <summary>
        /// Waits until the system events listener reports connectivity; on cancellation it records
        /// the cancel event before rethrowing, because its caller awaits it from a catch block.
        /// </summary>
        private async Task WaitForNetworkBeforeRetryAsync(IRecorderLogger recorderLogger, CancellationToken cancellationToken)
        {
            AndroidAuthCodeManager._log.Info($"Android auth code: waiting for network");
            try
            {
                await this._systemEventsListener.WaitForNetworkAvailableAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                this.LogAttemptCanceled(recorderLogger);
                throw;
            }
            AndroidAuthCodeManager._log.Info($"Android auth code: network restored, restarting attempts");
        }

        /// <summary>
        /// Used by both cancellation paths, so each records the same event code as the other
        /// unsuccessful exits.
        /// </summary>
        private void LogAttemptCanceled(IRecorderLogger recorderLogger)
        {
            AndroidAuthCodeManager._log.Info($"Android auth code attempt canceled");
            recorderLogger.LogInstantEvent((BattlestarEventCode)30035, this._accountsDetailsProvider.GetRecordDetailsWithAccountsDetails());
        }
    }
}

/*
 * Keeps one account's OAuth access token current by exchanging the latest refresh token for a new
 * access token and writing the result into the shared observable access-token state. During
 * activation the manager waits for the first refresh token from the provider stream. Each token
 * that arrives is stored, the old access token is cleared, and a fetch starts. Once active, it
 * fetches at once if the stored token is not valid, or otherwise arms a timer for five minutes
 * before expiry. A single atomic fetch status stops a second fetch from starting while one is
 * requesting. Failures reschedule with exponential backoff, poll while offline without growing the
 * backoff, or invalidate the scope on a non-retryable HTTP error.
 */
using Google.Hpe.Service.Accounts.Auth;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts.Logging;
using Google.Hpe.Service.Accounts.Storage;
using Google.Hpe.Service.Util;
using static Google.Hpe.Service.Util.HttpRequestManager;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Utils.AutoFactory;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Hpe.Service.Accounts
{
  /// <summary>
  /// Injectable service for retrieving access tokens. If we need to fetch a new access token, this
  /// class handles the process of periodically fetching access tokens and saving access tokens.
  /// </summary>
  public sealed class AccessTokenManager : Scope, IAccessTokenManagerTestInterface, IAccessTokenManager
  {
    /// <summary>
    /// Prefix of the error log line written when a fetch attempt throws anything other than a
    /// cancellation of this scope.
    /// </summary>
    public const string FetchExceptionDescription = "Error trying to fetch access token";

    /// <summary>
    /// Replaced each time a fetch starts, so awaiting it observes only the latest attempt. It
    /// starts completed, so awaiting it before any fetch returns at once.
    /// </summary>
    public Task FetchAccessTokenTask { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Captures the injected services once and builds one manager per account from that account's
    /// logger, refresh-token stream and access-token state.
    /// </summary>
    public class Factory : IAccessTokenManagerFactory
    {
      readonly IPhenotypeModule _phenotypeModule;
      readonly IHttpRequestManager _httpRequestManager;
      readonly IClock _clock;
      readonly IEventSchedulerFactory _eventSchedulerFactory;
      readonly ISystemEventsListener _systemEventsListenerRef;
      readonly DefaultAccessTokenScopes _defaultAccessTokenScopes;
      readonly IAccountsDetailsProvider _accountsDetailsProvider;
      /// <summary>
      /// Takes the default scopes from the configuration provider and delegates to the constructor
      /// below.
      /// </summary>
      public Factory(
        IPhenotypeModule phenotypeModule,
        IHttpRequestManager httpRequestManager,
        IClock clock,
        IEventSchedulerFactory createFetchAccessTokenScheduler,
        ISystemEventsListener systemEventsListenerRef,
        IBssConfigurationProvider bssConfigurationProvider,
        IAccountsDetailsProvider accountsDetailsProvider)
        : this(phenotypeModule, httpRequestManager, clock, createFetchAccessTokenScheduler,
               systemEventsListenerRef, bssConfigurationProvider.DefaultAccessTokenScopes, accountsDetailsProvider)
      { }

      /// <summary>
      /// Explicit interface entry point; it only reorders the arguments for the public Create.
      /// </summary>
      IAccessTokenManager IAccessTokenManagerFactory.Create(
        AsyncStateChangeEnumerable<string> refreshTokenProvider,
        IRecorderLogger recorderLogger,
        MutableProtoObservable<PersistedAccountsState.Types.EncryptedAccount.Types.AccessTokenData> accessTokenState)
      {
        return Create(recorderLogger, refreshTokenProvider, accessTokenState);
      }

      public Factory(
        IPhenotypeModule phenotypeModule,
        IHttpRequestManager httpRequestManager,
        IClock clock,
        IEventSchedulerFactory eventSchedulerFactory,
        ISystemEventsListener systemEventsListenerRef,
        DefaultAccessTokenScopes defaultAccessTokenScopes,
        IAccountsDetailsProvider accountsDetailsProvider)
      {
        _phenotypeModule = phenotypeModule;
        _httpRequestManager = httpRequestManager;
        _clock = clock;
        _eventSchedulerFactory = eventSchedulerFactory;
        _systemEventsListenerRef = systemEventsListenerRef;
        _defaultAccessTokenScopes = defaultAccessTokenScopes;
        _accountsDetailsProvider = accountsDetailsProvider;
      }

      public IAccessTokenManager Create(
        IRecorderLogger accountRecorderLogger,
        AsyncStateChangeEnumerable<string> refreshTokenProvider,
        MutableProtoObservable<PersistedAccountsState.Types.EncryptedAccount.Types.AccessTokenData> accessTokenState)
      {
        return new AccessTokenManager(
          _phenotypeModule,
          _httpRequestManager,
          _clock,
          _eventSchedulerFactory,
          _systemEventsListenerRef,
          _defaultAccessTokenScopes,
          _accountsDetailsProvider,
          accountRecorderLogger,
          refreshTokenProvider,
          accessTokenState);
      }
    }

    /// <summary>
    /// Values kept in _fetchStatus. Requesting is what both fetch entry points check to avoid a
    /// second concurrent fetch, and WaitingForNetwork suppresses repeated log lines while offline.
    /// </summary>
    static class FetchStatus
    {
      public const int Idle = 0;
      public const int Requesting = 1;
      public const int WaitingBeforeRetry = 2;
      public const int WaitingForNetwork = 3;
    }

    static readonly Logger _log = Logger.ForEnclosingType();
    /// <summary>
    /// A token is refreshed this long before it expires; for example, a token expiring in 60
    /// minutes schedules its fetch 55 minutes from now.
    /// </summary>
    internal static readonly TimeSpan ExpirationBuffer = TimeSpan.FromMinutes(5); // Five minutes.
    /// <summary>
    /// Upper bound for the exponential backoff delay, 86400 seconds.
    /// </summary>
    private static readonly TimeSpan _newTokenMaxDelay = TimeSpan.FromDays(1);

    readonly IPhenotypeModule _phenotypeModule;
    readonly MutableProtoObservable<PersistedAccountsState.Types.EncryptedAccount.Types.AccessTokenData> _accessTokenState;
    readonly IHttpRequestManager _httpRequestManager;
    readonly IClock _clock;
    readonly ISystemEventsListener _systemEventsListenerRef;
    readonly DefaultAccessTokenScopes _defaultAccessTokenScopes;
    readonly IEventScheduler _fetchAccessTokenScheduler;
    readonly AsyncStateChangeEnumerable<string> _refreshTokenProvider;
    readonly IRecorderLogger _accountRecorderLogger;
    readonly IAccountsDetailsProvider _accountsDetailsProvider;
    /// <summary>
    /// Completed by the first refresh token from the provider, which releases OnActivatingAsync;
    /// TrySetResult keeps later tokens from throwing.
    /// </summary>
    readonly TaskCompletionSource<bool> _refreshTokenRetrievedSource = new TaskCompletionSource<bool>();

    /// <summary>
    /// Written by the refresh-token loop and read by fetches that run on other continuations, hence
    /// volatile.
    /// </summary>
    volatile string _currentRefreshToken;
    /// <summary>
    /// Consecutive failed attempts, used as the backoff exponent; reset to 0 on success and on
    /// every network wait.
    /// </summary>
    int _backoffStateNumTries;
    AtomicInteger _fetchStatus;
    /// <summary>
    /// Assigned in OnActivatingAsync and used for the scope list and the token exchange, so fetches
    /// must not run before activation.
    /// </summary>
    IPhenotypeFlagsController _phenotypeFlagsController;

    [AutoFactory(ReturnType = typeof(IAccessTokenManager))]
    AccessTokenManager(
      [Injected] IPhenotypeModule phenotypeModule,
      [Injected] IHttpRequestManager httpRequestManager,
      [Injected] IClock clock,
      [Injected] IEventSchedulerFactory eventSchedulerFactory,
      [Injected] ISystemEventsListener systemEventsListenerRef,
      [Injected] DefaultAccessTokenScopes defaultAccessTokenScopes,
      [Injected] IAccountsDetailsProvider accountsDetailsProvider,
      IRecorderLogger accountRecorderLogger,
      AsyncStateChangeEnumerable<string> refreshTokenProvider,
      MutableProtoObservable<PersistedAccountsState.Types.EncryptedAccount.Types.AccessTokenData> accessTokenState)
    {
      _accountRecorderLogger = Require.NotNull(accountRecorderLogger);
      _phenotypeModule = Require.NotNull(phenotypeModule);
      _accessTokenState = Require.NotNull(accessTokenState);
      _httpRequestManager = Require.NotNull(httpRequestManager);
      _clock = Require.NotNull(clock);
      _systemEventsListenerRef = Require.NotNull(systemEventsListenerRef);
      _accountsDetailsProvider = Require.NotNull(accountsDetailsProvider);
      _refreshTokenProvider = refreshTokenProvider;
      _defaultAccessTokenScopes = defaultAccessTokenScopes;
      // The scheduler's callback is TimerFetchNewAccessToken, so every timed fetch goes through
      // its status guard.
      _fetchAccessTokenScheduler = eventSchedulerFactory.Create(TimerFetchNewAccessToken);
    }

    /// <summary>
    /// The flags controller is obtained first because the fetch uses it. The refresh-token loop is
    /// started next, and activation then waits until the first token arrives or the scope is
    /// invalidated.
    /// </summary>
    protected override async Task OnActivatingAsync()
    {
      _phenotypeFlagsController = await AddGuardiansAsync(_phenotypeModule.FlagsController);

      // Not awaited because the loop runs for as long as the provider yields tokens, and only the
      // first token gates activation.
      _ = SyncRefreshTokenChangesAsync();

      await _refreshTokenRetrievedSource.WaitAsOwnerAsync(InvalidationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs after the first refresh token is known, so StartManaging always has a refresh token to
    /// exchange.
    /// </summary>
    protected override void OnActive()
    {
      StartManaging();
    }

    /// <summary>
    /// Stops the timer so no more fetches are scheduled; an in-flight request is cancelled through
    /// InvalidationToken.
    /// </summary>
    protected override void OnInvalidated()
    {
      _fetchAccessTokenScheduler.Unschedule();
    }

    async Task SyncRefreshTokenChangesAsync()
    {
      // Each refresh token gets its own generated scope. Its callback stores the token, releases
      // activation, kicks off a fetch, and then waits on that scope until it is invalidated.
      await foreach (var refreshToken in _refreshTokenProvider)
      {
        // refresh token is verified as non null by the AccountsManager
        await ((IScopeGenerator)this).GenerateAndDeactivateAsync(async ss =>
        {
          _currentRefreshToken = refreshToken;
          _refreshTokenRetrievedSource.TrySetResult(true);
          // If a retry is already pending, this call does nothing and the pending retry picks up
          // the new token from _currentRefreshToken.
          ResetAndFetchNewAccessToken();

          await ss.WaitUntilInvalidatedAsync().ConfigureAwait(false);
        });
      }
    }

    private void StartManaging()
    {
      _log.Info($"Scheduling to get a new access token.");

      // The refresh-token loop may already have started a fetch here; in that case
      // TimerFetchNewAccessToken sees Requesting and returns without a second request.
      if (!_accessTokenState.GetCurrentState().IsValid(_clock))
      {
        ResetAccessToken();
        // in case we reset the access token, run the raw fetch immediatily instead of 
        // scheduling it to account for unexpected delays in scheduler execution
        TimerFetchNewAccessToken();
      }
      else
      {
        ScheduleNewAccessToken();
      }
    }

    /// <summary>
    /// Returns zero when no state exists and a negative span when the token has already expired;
    /// both fall into the backoff branch of CalculateTimerDelay.
    /// </summary>
    TimeSpan TimeUntilExpiration(bool shouldLog)
    {
      var accessToken = _accessTokenState.GetCurrentState();
      if (accessToken == null)
      {
        if (shouldLog)
        {
          _log.Info($"No access token found, therefore it is expired.");
        }
        return TimeSpan.Zero;
      }

      var exTime = accessToken.ExpirationTimeUtc();
      TimeSpan timeSpan = exTime - _clock.UtcNow;
      if (shouldLog)
      {
        _log.Info($"Access token expiring in {(int)timeSpan.TotalSeconds} seconds at", // Note:use the TotalSeconds as it could be a fraction of a second.
                  $"{exTime.LocalDateTime}.");
      }

      return timeSpan;
    }

    private void ScheduleNewAccessToken(bool shouldLog = true)
    {
      var delay = CalculateTimerDelay(shouldLog);
      if (shouldLog)
      {
        _log.Info($"Scheduling to fetch next access token in {(int)delay.TotalSeconds} seconds at",
                  $"{_clock.UtcNow.LocalDateTime + delay}."); // Note: use the TotalSeconds as it could be a fraction of a second.
      }

      // Replaces any pending timer, so only the latest computed delay fires.
      _fetchAccessTokenScheduler.RescheduleEvent(delay, true);
    }

    /// <summary>
    /// A token expiring in 30 minutes gives 25 minutes. Near or past expiry the delay is 2^tries
    /// seconds, so 0 tries gives 1 second, 3 tries give 8 seconds, and 17 tries give 131072
    /// seconds, which is capped to one day.
    /// </summary>
    private TimeSpan CalculateTimerDelay(bool shouldLog)
    {
      var timeUntilExpiration = TimeUntilExpiration(shouldLog);

      // If not about to expire, wait some amount of time before checking token expiration again.
      if (timeUntilExpiration > ExpirationBuffer)
      {
        return timeUntilExpiration - ExpirationBuffer;
      }

      // Check that we don't exceed the max delay time when asking for a new access token.
      var newTokenDelay = Math.Pow(2, _backoffStateNumTries); // Exponential backoff.
      return newTokenDelay < _newTokenMaxDelay.TotalSeconds ? TimeSpan.FromSeconds(newTokenDelay) : _newTokenMaxDelay;
    }


    private void TimerFetchNewAccessToken()
    {
      // Atomically claims Requesting; if the previous value was already Requesting, a fetch is
      // running and this call backs off. The previous status is passed on so offline warnings are
      // logged only once.
      int lastFetchStatus = _fetchStatus.GetAndSet(FetchStatus.Requesting);
      if (lastFetchStatus == FetchStatus.Requesting)
      {
        return;
      }

      if (lastFetchStatus != FetchStatus.WaitingForNetwork)
      {
        _log.Info($"Timer activated to fetch new access token, attempt number {_backoffStateNumTries + 1}");
      }

      FetchAccessTokenTask = DoFetchNewAccessTokenAsync(lastFetchStatus);
    }

    async Task DoFetchNewAccessTokenAsync(int lastFetchStatus)
    {
      // When offline, no request is built. The retry resets backoff to 0, so with a near-expired
      // token the network is re-checked about every second.
      if (!_systemEventsListenerRef.IsNetworkAvailable())
      {
        if (lastFetchStatus != FetchStatus.WaitingForNetwork)
        {
          _log.Warn("Network unavailable; waiting for network connection...");
        }
        ScheduleNextFetchRetry(FetchStatus.WaitingForNetwork);
        return;
      }

      _log.Info("Fetching new access token");

      _accountRecorderLogger.LogInstantEvent(BattlestarEventCode.ACCESS_TOKEN_REFRESH_ATTEMPT, _accountsDetailsProvider.GetRecordDetailsWithAccountsDetails());
      // Scopes come from the flags controller and the defaults, and are joined with spaces into
      // the form's scope field.
      string[] scopesList = OAuthExchange.AccessTokenScopesList(_phenotypeFlagsController, _defaultAccessTokenScopes.Scopes);
      var singleUseBody = new Dictionary<string, string>
      {
        { "grant_type", "refresh_token" },
        { "client_id", "<oauth-client-id>" },
        { "client_secret", "<oauth-client-secret>" },
        { "scope", string.Join(" ", scopesList) },
        { "refresh_token", _currentRefreshToken }
      };

      // Left null until a response arrives, so the catch block can log the response shape only
      // when a body was received but could not be used.
      string responseBody = null;
      DateTimeOffset exTime;
      string fetchedAccessToken;
      try
      {
        // We cannot use GetJsonWithRetriesAsync which retries the fetch attempt immediately up to 3 times if the
        // request fails for a retryable reason. We need control over the timing of the retry attempt to follow a more
        // complex backoff strategy.
        responseBody = await OAuthExchange.ExchangeTokenAsync(singleUseBody, _httpRequestManager, _phenotypeFlagsController, InvalidationToken);
        JObject response = JObject.Parse(responseBody);

        // Get updated expiration time of the access token.
        exTime = OAuthExchange.FetchExpiration(response, _clock);

        _log.Info($"Updated access token expiration datetime received",
                  $"({exTime.LocalDateTime})");

        fetchedAccessToken = response["access_token"].Value<string>();
      }
      catch (OperationCanceledException) when (InvalidationToken.IsCancellationRequested)
      {
        // Cancellation of this scope ends the attempt quietly, and nothing is rescheduled.
        _log.Info("Access token fetch canceled");
        return;
      }
      catch (Exception e)
      {
        _log.Error($"{FetchExceptionDescription}: {OAuthExchange.GetErrorLogMessage(e)}");
        if (responseBody != null)
        {
          _log.Info($"Access token response shape: {OAuthExchange.GetJsonShape(responseBody)}");
        }
        _accountRecorderLogger.LogInstantEventWithDescriptor(BattlestarEventCode.ACCESS_TOKEN_REFRESH_ATTEMPT_FAILURE, _backoffStateNumTries, _accountsDetailsProvider.GetRecordDetailsWithAccountsDetails());
        // HTTP error responses are sorted into retryable and permanent failures. Any other
        // exception, such as a transport or parse error, is retried, with the online check
        // choosing between backoff and network waiting.
        if (e is HttpErrorResponseException httpErrorResponseException)
        {
          HandleFailedFetchAttempt(httpErrorResponseException);
        }
        else
        {
          // If network is unavailable, retry immediately. Don't change counter used in the backoff strategy.
          if (_systemEventsListenerRef.IsNetworkAvailable())
          {
            ScheduleNextFetchRetry(FetchStatus.WaitingBeforeRetry);
          }
          else
          {
            _log.Warn("Failed to get new access token due to network being unavailable");
            ScheduleNextFetchRetry(FetchStatus.WaitingForNetwork);
          }
        }

        return;
      }

      // Store the fetched access token.
      SetAccessToken(fetchedAccessToken, exTime.UtcTicks);

      // Success returns the status to Idle and clears backoff before scheduling. The next timer is
      // therefore based on the new expiry rather than on a retry delay.
      _log.Info("Access token updated");
      _accountRecorderLogger.LogInstantEvent(BattlestarEventCode.ACCESS_TOKEN_REFRESH_ATTEMPT_SUCCESS, _accountsDetailsProvider.GetRecordDetailsWithAccountsDetails());
      // Set state for success.
      _fetchStatus.Value = FetchStatus.Idle;
      _backoffStateNumTries = 0;

      // Schedule next check for token.
      ScheduleNewAccessToken();
    }

    /// <summary>
    /// Both fields change inside one Mutate block, so observers of the state get the token and its
    /// expiry as a pair.
    /// </summary>
    private void SetAccessToken(string accessToken, long expirationTimeTicks)
    {
      // Store the fetched access token.
      using (Mutation m = _accessTokenState.Mutate(out var mutableState))
      {
        mutableState.AccessToken = accessToken;
        mutableState.AccessTokenExpirationTimeUtcTicks = expirationTimeTicks;
      }
    }

    /// <summary>
    /// A non-retryable error invalidates the scope with InvalidRefreshTokenReason. That in turn
    /// runs OnInvalidated and stops the timer.
    /// </summary>
    private void HandleFailedFetchAttempt(HttpErrorResponseException e)
    {
      if (OAuthExchange.IsRetryable(e))
      {
        ScheduleNextFetchRetry();
      }
      else
      {
        // Invalidate so that User can be prompted to re-grant consent.
        Invalidate(SingletonReason<InvalidRefreshTokenReason>.Instance);
      }
    }

    /// <summary>
    /// The status is set before rescheduling so that a timer firing later passes the right previous
    /// status to the fetch. For example, a third consecutive retryable failure raises tries from 2
    /// to 3, giving an 8-second delay if the token is near expiry.
    /// </summary>
    private void ScheduleNextFetchRetry(int fetchStatus = FetchStatus.WaitingBeforeRetry)
    {
      bool shouldLogNextSchedulingMessage = true;
      _fetchStatus.Value = fetchStatus;
      if (fetchStatus == FetchStatus.WaitingForNetwork)
      {
        _backoffStateNumTries = 0; // Don't change our backoff strategy based on network outages.
        shouldLogNextSchedulingMessage = false;
      }
      else
      {
        _backoffStateNumTries++;
      }

      ScheduleNewAccessToken(shouldLogNextSchedulingMessage);
    }

    /// <summary>
    /// Starts a fetch only from Idle; while a request or retry is pending it returns without
    /// touching the stored token. The old access token is cleared before the request, so the state
    /// no longer offers it while the new one is fetched.
    /// </summary>
    public void ResetAndFetchNewAccessToken()
    {
      if (!_fetchStatus.CompareAndSet(FetchStatus.Idle, FetchStatus.Requesting))
      {
        return;
      }

      ResetAccessToken();
      // run the fetch in the background and after that schedule the new
      FetchAccessTokenTask = DoFetchNewAccessTokenAsync(FetchStatus.Idle);
    }

    /// <summary>
    /// Used to clear the stored token before a fresh fetch; stores an empty token with zero expiry
    /// ticks.
    /// </summary>
    private void ResetAccessToken()
    {
      SetAccessToken("", 0);
    }

    /// <summary>
    /// Lets callers holding only the interface reach the manager's scope lifecycle.
    /// </summary>
    public Scope AsScope() => this;
  }
}

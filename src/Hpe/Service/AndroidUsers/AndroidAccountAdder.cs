/*
 * Adds an email account to an Android user on the emulator and waits for the user's state to show
 * the outcome. AddAsync loops: it fetches an auth code, starts watching the user's state, and
 * sends the add request, resending every 100 ms until the controller accepts it. It then awaits
 * the first matching result. Success or a non-retryable failure ends the loop. A retryable failure
 * waits 100 ms and starts over with a fresh auth code. The shared token is passed to every delay
 * and to the state watch.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Service.Emulator;
using Google.Hpe.Service.V1;
using Google.Play.Games.Logging;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Emulator.API;

namespace Google.Hpe.Service.AndroidUsers
{
    internal class AndroidAccountAdder
    {
        private const int RetryAccountRequestDelayMs = 100;
        /// <summary>
        /// Throttles send-retry logging; the check in AddAsync decides which refusals log.
        /// </summary>
        private const int LogEveryNthSendRetry = 10;

        private readonly int _androidUserId;
        private readonly string _email;
        private readonly Func<Task<string>> _authCodeProducer;
        private readonly Google.Play.Games.Observables.IAsyncObservable<Google.Play.Games.Service.AndroidUsers.API.AndroidUsersState.Types.AndroidUser>  _androidUser;
        private readonly IEmulatorAndroidUserRequestsController _emulatorAndroidUserRequestsController;
        private readonly AccountFilter _accountFilter;
        private readonly CancellationToken _ct;

        public AndroidAccountAdder(
            int androidUserId,
            string email,
            Func<Task<string>> authCodeProducer,
            Play.Games.Observables.IAsyncObservable<Play.Games.Service.AndroidUsers.API.AndroidUsersState.Types.AndroidUser> androidUser,
            IEmulatorAndroidUserRequestsController emulatorAndroidUserRequestsController,
            AccountFilter accountFilter,
            CancellationToken ct)
        {
            _androidUserId = androidUserId;
            _email = email;
            _authCodeProducer = authCodeProducer;
            _androidUser = androidUser;
            _accountFilter = accountFilter;
            _emulatorAndroidUserRequestsController = emulatorAndroidUserRequestsController;
            _ct = ct;
        }

        /// <summary>
        /// Returns true once the account shows up and passes the filter. Returns false on a blank
        /// auth code or a fatal failure. A canceled token can surface as an exception from
        /// Task.Delay rather than as false.
        /// </summary>
        public async Task<bool> AddAsync()
        {
            while (true)
            {
                _log.Info($"Fetching auth code for {_email:PII} and android user {_androidUserId}.");
                var authCode = await _authCodeProducer();
                if (string.IsNullOrWhiteSpace(authCode))
                {
                    _log.Error($"Failed to get auth code for adding account {_email:PII} ",
                               $"to android user {_androidUserId}.");
                    return false;
                }

                // Started before the request is sent, so a state change arriving right after
                // sending is not missed.
                var resultTask = WaitForAddAccountResultAsync();

                var request = new AddAccountRequest
                {
                    UserId = new Shared.V1.AndroidUserId
                    {
                        Id = _androidUserId
                    },
                    Email = _email,
                    AuthCode = authCode
                };

                _log.Info($"Sending request to add account {_email:PII} to android user {_androidUserId}.");
                var sendRetries = 0;
                // False means the controller did not take the request. It is resent with the same
                // auth code until accepted, with no upper bound on attempts.
                while (!await _emulatorAndroidUserRequestsController.AddAccountAsync(request))
                {
                    // The post-increment means the check sees 0, 10, 20 and so on. So the 1st,
                    // 11th and 21st refusals log, reporting 1, 11 and 21 retries.
                    if (sendRetries++ % LogEveryNthSendRetry == 0)
                    {
                        _log.Info($"Retrying request to add account {_email:PII} ",
                                  $"to android user {_androidUserId} after delay. " +
                                  $"(retries so far: {sendRetries})");
                    }
                    await Task.Delay(RetryAccountRequestDelayMs, _ct);
                }
                _log.Info($"Sent request to add account {_email:PII} to android user {_androidUserId}.",
                    $"Awaiting result.");

                // Null means the account appeared and passed the filter, or the watch ended
                // without finding a failure.
                var failure = await resultTask;
                if (failure == null)
                {
                    _log.Info($"Added account {_email:PII} to android user {_androidUserId}");
                    break;
                }

                if (!IsRetryable(failure))
                {
                    _log.Error($"Adding account {failure.AccountEmail:PII} to android user {_androidUserId} ",
                          $"failed with fatal reason={failure.FailureReason}.");
                    return false;
                }
                _log.Warn($"Adding account {failure.AccountEmail:PII} to android user {_androidUserId} ",
                          $"failed with retryable reason={failure.FailureReason}.");
                // A retryable failure restarts the outer loop, which fetches a new auth code and
                // starts a fresh watch.
                await Task.Delay(RetryAccountRequestDelayMs, _ct);
            }

            return true;
            
        }

        /// <summary>
        /// Scans non-null PcsAndroidUserState values in order. It returns null at the first state
        /// where the account is present and accepted, or returns the first add failure for this
        /// email. Null states are skipped and do not count as the first update.
        /// </summary>
        private async Task<AccountsChangeFailure> WaitForAddAccountResultAsync()
        {
            var firstUpdateSeen = false;
            AccountsChangeFailure failure = null;
            await foreach (var (_, state) in _androidUser.AllChangesOfAsync(s => s.PcsAndroidUserState, _ct))
            {
                if (state == null)
                {
                    continue;
                }
                // Only the first non-null state gets the stale-failure treatment below.
                var firstUpdate = !firstUpdateSeen;
                firstUpdateSeen = true;
                if (AccountIsPresentAndAuthenticated(state.AndroidAccounts))
                {
                    break;
                }

                failure = state.AccountsChangeFailures
                    .FirstOrDefault(f => f.AccountEmail == _email && 
                                         f.ChangeType == AccountsChangeFailure.Types.ChangeType.AddChange);
                // An add failure already present in the first state seen is treated as left over
                // from an earlier attempt. It is discarded and the watch continues.
                if (failure != null && firstUpdate)
                {
                    _log.Info($"Skipping stale add account failure in state for {failure.AccountEmail:PII} ",
                              $"(failure reason: {failure.FailureReason})");
                    failure = null;
                }
                if (failure != null)
                {
                    break;
                }
            }

            return failure;
        }

        private bool AccountIsPresentAndAuthenticated(AndroidAccounts accounts)
        {
            // Matches on the exact email string; a null accounts object counts as not present.
            var account = accounts?.Accounts.FirstOrDefault(a => a.AccountEmail == _email);
            if (account == null)
            {
                return false;
            }
            // The injected filter decides whether the found account counts as ready; a rejected
            // account keeps the wait going.
            if (!_accountFilter(_log, account))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Only these three reasons are retried; any other or unrecognized reason is fatal.
        /// </summary>
        private bool IsRetryable(AccountsChangeFailure failure)
            => failure.FailureReason switch
            {
                AccountsChangeFailure.Types.FailureReason.EmulatorNotReady => true,
                AccountsChangeFailure.Types.FailureReason.AndroidUserOpenFailed => true,
                AccountsChangeFailure.Types.FailureReason.AndroidUserErrorClosed => true,
                _ => false
            };

        private static readonly Logger _log = Logger.ForEnclosingType();
    }
}

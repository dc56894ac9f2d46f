/*
 * Drives one Android user inside an emulator from activation to a signed-in, ready state, then
 * watches its account list while active. Activation first acquires the emulator, request and
 * authenticated-account controllers as guardians. It then reuses or creates the guest user, waits
 * for it to appear and for a nonzero device ID, adds the configured email account if it is missing
 * or has bad authentication, and marks the user signed in. A failed user creation, a device ID
 * timeout or an account info timeout stops the emulator with a specific reason and invalidates the
 * scope. Progress is shared through the mutable android-user observable, which the private
 * properties re-read on every access. While active, the request methods stamp the current user ID
 * onto requests and forward them to the request controller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.Emulator;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.AndroidUsers.API;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Games.Utils.AutoFactory;
using StoppingReason = Google.Hpe.Service.KiwiEmulator.Stopping.Types.StoppingReason;

namespace Google.Hpe.Service.AndroidUsers
{
    /// <summary>
    /// This scope represents that an Android User is ready to run games and applications.
    /// This scope is responsible for adding accounts, creating the user, and obtaining the device
    /// ID.
    /// </summary>
    public class AndroidUserReadyScope : Scope, IAndroidUserReadyControllerInternal
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly IEmulatorModule _emulatorModule;

        private readonly IDelayerLite _delayerLite;
        private readonly MutableProtoObservable<AndroidUsersState.Types.AndroidUser> _androidUser;
        private readonly IAndroidUserCreator _androidUserCreator;
        private readonly Scoped<IAuthenticatedAccountController> _authenticatedAccountScope;
        private readonly Scoped<IEmulatorAndroidUserRequestsController> _emulatorAndroidUserRequestsScope;

        /// <summary>
        /// Bounds the whole user preparation plus device ID wait in OnActivatingAsync, but only for
        /// users whose ID is not 0; the owner user waits without a limit.
        /// </summary>
        private readonly TimeSpan _deviceIdTimeout;
        /// <summary>
        /// How long AddAccountWhileActivatingIfNeededAsync waits for PCS to report an account list;
        /// it is passed on as milliseconds.
        /// </summary>
        private readonly TimeSpan _accountInfoTimeout;

        /// <summary>
        /// Filled in by OnActivatingAsync from AddGuardiansAsync and null before that, so every
        /// method that uses these controllers depends on activation having reached that point.
        /// </summary>
        private IEmulatorController _emulatorController;
        private IEmulatorAndroidUserRequestsController _emulatorAndroidUserRequestsController;
        private IAuthenticatedAccountController _authenticatedAccountController;

        /// <summary>
        /// Whether this user has already attempted to fix situations where android considered
        /// the account a bad credential. This attempt is made at most once per android user.
        /// </summary>
        private volatile bool _attemptedBadAuthFix;

        /// <summary>
        /// Set in the constructor to provide this instance as IAndroidUserReadyController only
        /// while the scope is active, so the forwarding methods below are reached through it only
        /// in that state.
        /// </summary>
        public Scoped<IAndroidUserReadyController> AsScopedAndroidUserReadyController
        {
            get;
        }

        /// <summary>
        /// These properties read the observable's current state on each access, so they follow
        /// every Mutate. For example, AndroidUserId changes from null to the new ID as soon as
        /// CreateAndroidUserOnEmulatorAsync stores it.
        /// </summary>
        private string Email => _androidUser.GetCurrentState().Email;

        private int? AndroidUserId => _androidUser.GetCurrentState().UserId?.Id;

        /// <summary>
        /// Reports null whenever no user ID is stored, which hides the 0 serial written as a
        /// sentinel when CheckUserExistsInGuestAsync resets the user.
        /// </summary>
        private long? UserSerialNumber =>
            AndroidUserId != null ? _androidUser.GetCurrentState().UserSerialNumber : (long?)null;

        private AndroidUserToken Token => _androidUser.GetCurrentState().AndroidUserToken;

        private ulong DeviceId => _androidUser.GetCurrentState().DeviceId;

        // A function that is invoked on each account returned in queryAccount responses.
        private AccountFilter _accountFilter = AccountFilterIgnoringBadAuth;

        /// <summary>
        /// Private; instances come from the nested Factory, which supplies the four injected values
        /// and passes the per-user arguments through unchanged.
        /// </summary>
        [AutoFactory]
        private AndroidUserReadyScope(
            [Injected] IEmulatorModule emulatorModule,
            [Injected] IDelayerLite delayerLite,
            [Injected] TimeSpan deviceIdTimeout,
            [Injected] TimeSpan accountInfoTimeout,
            MutableProtoObservable<AndroidUsersState.Types.AndroidUser> androidUser,
            IAndroidUserCreator androidUserCreator,
            Scoped<IAuthenticatedAccountController> authenticatedAccountScope,
            Scoped<IEmulatorAndroidUserRequestsController> emulatorAndroidUserRequestsScope)
        {
            _emulatorModule = Require.NotNull(emulatorModule);
            _delayerLite = Require.NotNull(delayerLite);
            _androidUser = Require.NotNull(androidUser);
            _androidUserCreator = Require.NotNull(androidUserCreator);
            _authenticatedAccountScope = Require.NotNull(authenticatedAccountScope);
            _emulatorAndroidUserRequestsScope = Require.NotNull(emulatorAndroidUserRequestsScope);
            _deviceIdTimeout = deviceIdTimeout;
            _accountInfoTimeout = accountInfoTimeout;
            AsScopedAndroidUserReadyController = WhenActive()
                .JustProvide<IAndroidUserReadyController>(this);
        }

        /// <summary>
        /// The order matters: the guardian controllers are needed by user creation, stopping and
        /// account adding, and the account step needs the device ID that preparation waits for.
        /// </summary>
        protected override async Task OnActivatingAsync()
        {
            (_emulatorController, _emulatorAndroidUserRequestsController, _authenticatedAccountController) = await AddGuardiansAsync(
                _emulatorModule.Controller,
                _emulatorAndroidUserRequestsScope,
                _authenticatedAccountScope);

            _log.Info($"User {Token} activation started [userId={AndroidUserId}, userSerial={UserSerialNumber}]");
            // Started with its task discarded, so it runs alongside the rest of activation and is
            // tied to InvalidationToken.
            _ = UserStateUtils.ObserveEmulatorStateAsync(
                _emulatorModule,
                _androidUser,
                InvalidationToken);

            // Started before the timeout decision, so the same preparation work is either awaited
            // fully or raced against _deviceIdTimeout.
            var prepareTask = PrepareAndroidUserAndAwaitDeviceIdAsync();

            // Only the owner user (ID 0) is awaited without a limit. A null ID, as on the first
            // activation of a new user, takes the timed branch, so creating the user also counts
            // against _deviceIdTimeout.
            if (AndroidUserId == 0)
            {
                await prepareTask;
            }
            else if (!await prepareTask.WaitAsync(_deviceIdTimeout, InvalidationToken, _delayerLite))
            {
                // WaitAsync returned false, meaning preparation did not finish in time; the
                // emulator is stopped and activation ends without signing in.
                await StopEmulatorForUnhealthyReasonAsync(
                    StoppingReason.PcsHealthCheckPcsDeviceIdTimeout);
                return;
            }

            // Preparation may already have stopped the emulator and invalidated the scope after a
            // failed user creation; returning here keeps the account step from running against
            // that state.
            if (IsInvalidated)
            {
                return;
            }

            // The result is false only when the account info wait times out, or when the account
            // had to be added for a reason other than bad authentication and the add failed.
            if (!await AddAccountWhileActivatingIfNeededAsync())
            {
                await StopEmulatorForUnhealthyReasonAsync(
                    StoppingReason.PcsHealthCheckAddAccountTimeout);
                return;
            }

            // The lambda reports a change only when IsSignedIn actually flips from false to true;
            // a user already marked signed in leaves the state untouched.
            _androidUser.Mutate(state =>
            {
                if (!state.IsSignedIn)
                {
                    state.IsSignedIn = true;
                    return true;
                }

                return false;
            });
        }

        protected override Task OnActiveAsync()
        {
            // Activation has completed every step by this point, so the user is logged as ready.
            _log.Info($"User {Token} ready");

            // Returns the account-watching loop as the task for the active phase.
            return ObserveAndroidUserAccountChangesAsync();
        }

        /// <summary>
        /// Reuses a user the guest still reports, or creates a new one. On a failed creation it
        /// stops the emulator and returns early, which the caller detects through IsInvalidated.
        /// </summary>
        private async Task PrepareAndroidUserAndAwaitDeviceIdAsync()
        {
            if (!await CheckUserExistsInGuestAsync())
            {
                _log.Info($"User {Token} creating android user...");
                if (!await CreateAndroidUserOnEmulatorAsync())
                {
                    await StopEmulatorForUnhealthyReasonAsync(
                        StoppingReason.PcsHealthCheckAndroidUserCreationFailed);
                    return;
                }

                _log.Info($"User {Token} created android user");
            }

            // Reached only after the user was confirmed or created, so a user ID is stored and
            // EnsureAndroidUserId inside does not throw.
            await WaitForAndroidUserOnEmulatorAsync(InvalidationToken);
            await WaitForDeviceIdFromPcsAsync();
        }

        /// <summary>
        /// Checks whether the guest reports the presence of a user that was previously created.
        /// </summary>
        /// <returns>true if a user already existed, false if it doesn't.</returns>
        private async Task<bool> CheckUserExistsInGuestAsync()
        {
            // If we haven't created a user yet, return false since we clearly don't have one.
            if (AndroidUserId == null)
            {
                return false;
            }

            // Don't wait for the owner user.
            if (AndroidUserId == 0)
            {
                return true;
            }

            // Wait until the guest reports the existence of the user we believe we've created.
            _log.Info($"User {Token} awaiting existence of previously created user serial {UserSerialNumber}...");
            // The predicate returns true on the first report that carries any user list, and
            // userExists records whether that list holds our serial. For example, a first list
            // with serials 10 and 11 while ours is 12 ends the wait with userExists false.
            var userExists = false;
            await _emulatorModule.ObservableEmulatorState
                .WaitUntil(state =>
                {
                    var androidUsers = state.PcsState?.AndroidUsers;
                    if (androidUsers is null)
                    {
                        return false;
                    }
                    else
                    {
                        userExists = androidUsers.AndroidUsers_.Any(user => user.UserSerialNumber == UserSerialNumber);

                        return true;
                    }
                }, InvalidationToken);

            if (userExists)
            {
                _log.Info($"User {Token} android user serial {UserSerialNumber} exists");
            }
            else
            {
                _log.Warn(
                    $"User {Token} android user serial {UserSerialNumber} does not exist;",
                    $"Resetting user ID and serial number");

                // Reset the user ID and user serial to null. Use sentinel values which will
                // get translated when they are copied to the protobuf.
                _androidUser.Mutate(s =>
                {
                    s.UserId = null;
                    s.UserSerialNumber = 0;
                    return true;
                });
            }

            // On false the caller creates a fresh user, because the stored ID was either absent or
            // has just been reset.
            return userExists;
        }

        /// <summary>
        /// Stops first, then invalidates with the reason and a PCS health-check failure status.
        /// Invalidate is skipped if the scope was already invalidated, for example during the stop.
        /// </summary>
        private async Task StopEmulatorForUnhealthyReasonAsync(StoppingReason reason)
        {
            await _emulatorController.StopEmulatorAsync(reason);

            if (!IsInvalidated)
            {
                Invalidate(new EmulatorStoppingReason(reason, HealthStatus.PlayClientServiceHealthCheckFail));
            }
        }

        private async Task WaitForAndroidUserOnEmulatorAsync(CancellationToken ct)
        {
            // Called before the owner check, so this throws whenever no user ID is stored, even
            // before the owner case is considered.
            int androidUserId = EnsureAndroidUserId();

            if (AndroidUserId == 0)
            {
                // The owner user has no android user. No need to wait.
                return;
            }
            _log.Info($"User {Token} awaiting emulator presence of user id {androidUserId}");
            // Matches on user ID rather than on serial. The "== true" treats any missing level of
            // the state as not yet present, and there is no timeout here beyond ct.
            await _emulatorModule.ObservableEmulatorState.WaitUntil(state =>
                state.PcsState?.AndroidUsers?.AndroidUsers_?
                    .Any(user => user.UserId is { } userId && userId.Id == androidUserId) == true, ct);
        }

        private async Task<bool> AddAccountWhileActivatingIfNeededAsync()
        {
            _log.Info($"User {Token} waiting for account state");

            AndroidAccounts accountsFromPcs = null;
            // The predicate stores what it read on each check, so after a timeout accountsFromPcs
            // is still null and the check below reports the failure.
            await _androidUser.WaitUntil(
                s =>
                {
                    accountsFromPcs = s.PcsAndroidUserState?.AndroidAccounts;
                    return accountsFromPcs != null;
                },
                _accountInfoTimeout.TotalMilliseconds,
                InvalidationToken);

            if (accountsFromPcs == null)
            {
                _log.Error("Timed out waiting for account info from PCS");
                return false;
            }

            // Matched by exact email string; an account under any other email does not count.
            var accountInfo = accountsFromPcs.Accounts.FirstOrDefault(x => x.AccountEmail == Email);
            if (accountInfo != null)
            {
                _log.Info($"User {Token} account {Email:PII} exists with status {accountInfo.AuthStatus}");
                // A true filter result means the existing account is usable and nothing is added.
                // A false one, such as status "BadAuthentication", records that the one allowed
                // fix has been attempted and falls through to adding again.
                if (_accountFilter(_log, accountInfo))
                {
                    return true;
                }

                _attemptedBadAuthFix = true;
            }

            // The auth code for adding is requested with DeviceId as its string, and 0 means the
            // device ID was never obtained.
            if (DeviceId == 0)
            {
                throw new InvalidOperationException(
                    "Adding account before obtaining a device id.");
            }

            _log.Info($"User {Token} adding account {Email:PII}");
            var added = await AddAccountAsync();
            // For a bad-auth account, a failed add still returns true, so activation continues.
            // For a missing account, a failed add returns false, and the caller stops the emulator
            // with the add-account timeout reason.
            return _attemptedBadAuthFix || added;
        }

        /// <summary>
        /// The auth code callback reads DeviceId and the controller when it is invoked, not when
        /// the adder is built. The adder gets the same account filter and observable, and its
        /// AddAsync result is returned as is.
        /// </summary>
        private async Task<bool> AddAccountAsync()
        {
            int androidUserId = EnsureAndroidUserId();

            var accountAdder = new AndroidAccountAdder(
                androidUserId,
                Email,
                () => _authenticatedAccountController.GetAndroidAuthCodeAsync(
                    DeviceId.ToString(), InvalidationToken),
                _androidUser,
                _emulatorAndroidUserRequestsController,
                _accountFilter,
                InvalidationToken);
            return await accountAdder.AddAsync();
        }

        private async Task<bool> CreateAndroidUserOnEmulatorAsync()
        {
            // Creation goes through the same request controller that later carries all per-user
            // requests.
            var result = await _androidUserCreator.CreateAndroidUserAsync(
                _emulatorAndroidUserRequestsController,
                InvalidationToken);

            if (!result.Success)
            {
                return false;
            }

            // Stores the new ID and serial so the properties reflect them at once. On a later
            // activation CheckUserExistsInGuestAsync can then verify this serial instead of
            // creating another user.
            _androidUser.Mutate(newState =>
            {
                newState.UserId = new AndroidUserId {Id = result.AndroidUserId};
                newState.UserSerialNumber = result.UserSerialNumber;
                return true;
            });

            return true;
        }

        private async Task ObserveAndroidUserAccountChangesAsync()
        {
            // An element counts as new only when LastUpdatedTimestampMs differs, with null on
            // either side compared as is. For example, prev null and curr with timestamp 5 is a
            // change, while equal timestamps with different contents are not.
            ChangeDetector<AndroidAccounts> changeDetector = (prev, curr) =>
                curr?.LastUpdatedTimestampMs != prev?.LastUpdatedTimestampMs;

            await foreach (var (_, androidAccounts) in _androidUser.LatestChangesOfAsync(
                SelectAccounts, InvalidationToken, changeDetector))
            {
                // The list is absent, for example after OnInvalidated clears PcsAndroidUserState,
                // so there is nothing to check yet.
                if (androidAccounts == null)
                {
                    continue;
                }

                // If one of the accounts has the active account set to the current user, update
                // our state.
                var accountWithState = androidAccounts.Accounts.FirstOrDefault(
                    account => account.AccountEmail == Email);

                var token = accountWithState?.BattlestarConsistencyToken;
                if (token != null && token != "")
                {
                    // PCS may report the wrong consistency token and value if it is out of sync with
                    // BCS. To prevent catastrophic failures (like issuing requests with a consistency
                    // token which will guarantee failure), check for PCS telling us about this erroneous 
                    // token. If the consistency token is not empty and its different from what we have 
                    // stashed, update it. Otherwise, ignore it.
                    _androidUser.Mutate(androidUser =>
                    {
                        // Returning changed keeps a repeated report of the same token from
                        // registering as a state change.
                        bool changed = androidUser.BattlestarConsistencyToken != token;
                        if (changed)
                        {
                            _log.Info($"User {Token} consistency token: {token}");
                            androidUser.BattlestarConsistencyToken = token;
                        }

                        return changed;
                    });
                }

                // Every account whose email differs from ours is removed, one request at a time,
                // each time the list changes and before our own account is checked.
                await RemoveUnknownAccountsAsync(androidAccounts.Accounts, InvalidationToken);

                var activeAccount = androidAccounts.Accounts
                    .FirstOrDefault(account => account.AccountEmail == Email);

                // Our account has vanished from the list, so the user is marked signed out and the
                // scope invalidated with AccountRemovedFromAndroidUserReason.
                if (activeAccount == null)
                {
                    _log.Warn(
                        $"User {Token} missing authenticated account " +
                        $"{Email:PII}. Invalidating.");

                    // The account we signed into is no longer active. Assume that we've
                    // been significantly signed out.
                    _androidUser.Mutate(state =>
                    {
                        if (state.IsSignedIn)
                        {
                            state.IsSignedIn = false;
                            return true;
                        }

                        return false;
                    });

                    Invalidate<AccountRemovedFromAndroidUserReason>();
                }
                else if (!_attemptedBadAuthFix &&
                         !_accountFilter(_log, activeAccount))
                {
                    // Re-adding happens at most once per scope, because the flag may already have
                    // been set during activation and is set here before the add. A failure only
                    // logs and the scope stays active.
                    _log.Warn(
                        $"User {Token} account {Email:PII} is invalid. Adding it again...");

                    _attemptedBadAuthFix = true;
                    if (!await AddAccountAsync())
                    {
                        _log.Warn($"User {Token} account {Email:PII} could not add account while active.");
                    }
                }
            }

            // Selects the account list for LatestChangesOfAsync; it is null whenever PCS has no
            // state for this user.
            AndroidAccounts SelectAccounts(AndroidUsersState.Types.AndroidUser state) =>
                state.PcsAndroidUserState?.AndroidAccounts;
        }

        /// <summary>
        /// Used by every forwarding method that carries a user ID, so they throw if no user ID has
        /// been stored.
        /// </summary>
        private AndroidUserId CreateAndroidUserIdForRequest()
        {
            return new AndroidUserId {Id = EnsureAndroidUserId()};
        }

        /// <summary>
        /// Waits only for InvalidationToken; any missing level of the PCS state reads as 0, which
        /// counts as not ready.
        /// </summary>
        private async Task WaitForDeviceIdFromPcsAsync()
        {
            _log.Info($"User {Token} awaiting device ID from guest");
            ulong deviceId = 0;
            await _androidUser.WaitUntil(s =>
            {
                deviceId = s.PcsAndroidUserState?.PhoneskyReadinessState?.DeviceId ?? 0;
                return deviceId != 0;
            }, InvalidationToken);

            _androidUser.Mutate(androidUser =>
            {
                // The nonzero check keeps a 0 read from overwriting a stored ID, and an equal ID
                // is left alone without reporting a change.
                if (deviceId != 0 && androidUser.DeviceId != deviceId)
                {
                    _log.Info($"User {Token} device ID: {deviceId}");
                    androidUser.DeviceId = deviceId;
                    return true;
                }

                return false;
            });
        }

        /// <summary>
        /// Removes any accounts that are not expected.
        /// The only expected account is the account we signed in with since activation.
        /// </summary>
        /// <param name="accounts">The accounts we know about. May be null. If null, this function does nothing.</param>
        /// <param name="ct">the cancellation token.</param>
        private async Task RemoveUnknownAccountsAsync(IList<AccountInfo> accounts, CancellationToken ct)
        {
            if (accounts == null)
            {
                return;
            }

            foreach (var account in accounts)
            {
                // Never remove expected accounts
                if (account.AccountEmail == Email)
                {
                    continue;
                }

                await RemoveAccountFromAndroidUserAsync(account.AccountEmail, ct);
            }
        }

        /// <summary>
        /// The request always targets the current Android user, whose ID must already be stored.
        /// </summary>
        private async Task RemoveAccountFromAndroidUserAsync(string emailToRemove, CancellationToken ct)
        {
            int androidUserId = EnsureAndroidUserId();
            _log.Info($"User {Token} removing account {emailToRemove:PII}");
            await _emulatorAndroidUserRequestsController.RemoveAccountAsync(new RemoveAccountRequest
            {
                Email = emailToRemove,
                UserId = new AndroidUserId
                {
                    Id = androidUserId
                }
            });
        }

        /// <summary>
        /// Null means no user has been created or confirmed yet, and that includes after the reset
        /// in CheckUserExistsInGuestAsync.
        /// </summary>
        private int EnsureAndroidUserId()
        {
            return AndroidUserId ?? throw new InvalidOperationException(
                "An Android user id wasn't obtained yet.");
        }

        /// <summary>
        /// AccountFilter that ignores accounts that Android would consider a dud of a
        /// request; e.g. accounts with those BadAuthentication.
        /// </summary>
        private static bool AccountFilterIgnoringBadAuth(
            Logger log, AccountInfo accountInfo)
        {
            // An exact string comparison; every other status, including an empty one, passes the
            // filter.
            if (accountInfo.AuthStatus == "BadAuthentication")
            {
                log.Warn(
                    $"Account {accountInfo.AccountEmail:PII} has bad authentication.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// PCS state is always cleared. The user is set Inactive unless the reason is
        /// AccountRemovedReason with IsLastAccount false, or AndroidUserRemovedReason. For example,
        /// removing the last account keeps the record and marks it Inactive.
        /// </summary>
        protected override void OnInvalidated()
        {
            var reason = FindInvalidationReason();
            bool shouldDelete = reason is AccountRemovedReason {IsLastAccount: false}
                or AndroidUserRemovedReason;
            _androidUser.Mutate(
                androidUser =>
                {
                    androidUser.PcsAndroidUserState = null;
                    if (!shouldDelete)
                    {
                        androidUser.RunningState = AndroidUsersState.Types.AndroidUserRunningState.Inactive;
                    }

                    return true;
                });
        }

        /// <summary>
        /// Factory to create {@link AndroidUserReadyScope}s.
        /// Should be auto-generated, but isn't just for a constructor.
        /// </summary>
        public class Factory
        {
            private readonly IEmulatorModule _emulatorModule;
            private readonly IDelayerLite _delayerLite;
            private readonly TimeSpan _deviceIdTimeout;
            private readonly TimeSpan _accountInfoTimeout;

            /// <summary>
            /// Used in production: the device ID timeout comes from configuration, and the account
            /// info wait is fixed at five minutes.
            /// </summary>
            public Factory(
                IEmulatorModule emulatorModule,
                IDelayerLite delayerLite,
                IBssConfigurationProvider configurationProvider)
                : this(
                    emulatorModule,
                    delayerLite,
                    Require.NotNull(configurationProvider).DefaultDeviceIdTimeout,
                    TimeSpan.FromMinutes(5))
            {
            }

            /// <summary>
            /// Internal variant that uses Clock.Instance as the delayer and five-second limits for
            /// both waits.
            /// </summary>
            internal Factory(IEmulatorModule emulatorModule)
                : this(
                    emulatorModule,
                    Clock.Instance,
                    TimeSpan.FromSeconds(5),
                    TimeSpan.FromSeconds(5))
            {
            }

            /// <summary>
            /// No null checks here; emulatorModule and delayerLite are checked by Require.NotNull
            /// only when Create builds a scope.
            /// </summary>
            public Factory(
                IEmulatorModule emulatorModule,
                IDelayerLite delayerLite,
                TimeSpan deviceIdTimeout,
                TimeSpan accountInfoTimeout)
            {
                _emulatorModule = emulatorModule;
                _delayerLite = delayerLite;
                _deviceIdTimeout = deviceIdTimeout;
                _accountInfoTimeout = accountInfoTimeout;
            }

            public AndroidUserReadyScope Create(
                MutableProtoObservable<AndroidUsersState.Types.AndroidUser> androidUser,
                IAndroidUserCreator androidUserCreator,
                Scoped<IAuthenticatedAccountController> authenticatedAccountScope,
                Scoped<IEmulatorAndroidUserRequestsController>
                    emulatorAndroidUserRequestsScope
            )
            {
                return new AndroidUserReadyScope(
                    _emulatorModule,
                    _delayerLite,
                    _deviceIdTimeout,
                    _accountInfoTimeout,
                    androidUser,
                    androidUserCreator,
                    authenticatedAccountScope,
                    emulatorAndroidUserRequestsScope);
            }
        }

        /// <summary>
        /// Each forwarding method overwrites any UserId already set on the request with the current
        /// user's ID, and throws if no ID is stored.
        /// </summary>
        public Task ResetAdIdAsync(ResetAdIdRequest request)
        {
            request.UserId = CreateAndroidUserIdForRequest();
            return _emulatorAndroidUserRequestsController.ResetAdIdAsync(request);
        }

        public Task PerformGameNotificationActionAsync(AndroidNotificationAction action)
        {
            action.UserId = CreateAndroidUserIdForRequest();
            return _emulatorAndroidUserRequestsController.PerformGameNotificationActionAsync(action);
        }

        public Task<bool> LaunchAsync(
            LaunchGamePcsRequest request, CancellationToken cancellationToken)
        {
            request.UserId = CreateAndroidUserIdForRequest();
            return _emulatorAndroidUserRequestsController.LaunchAsync(request, cancellationToken);
        }

        public Task<bool> ExitCurrentAppAsync(ExitGameRequest request)
        {
            request.UserId = CreateAndroidUserIdForRequest();
            return _emulatorAndroidUserRequestsController.ExitCurrentAppAsync(request);
        }

        public Task<bool> InstallAsync(InstallGameRequest request, CancellationToken cancellationToken)
        {
            request.UserId = CreateAndroidUserIdForRequest();
            return _emulatorAndroidUserRequestsController.InstallAsync(
                request, cancellationToken);
        }

        public Task<bool> CancelInstallAsync(CancelInstallRequest request)
        {
            request.UserId = CreateAndroidUserIdForRequest();
            return _emulatorAndroidUserRequestsController.CancelInstallAsync(request);
        }

        public Task<bool> UninstallAsync(UninstallGameRequest request)
        {
            request.UserId = CreateAndroidUserIdForRequest();
            return _emulatorAndroidUserRequestsController.UninstallAsync(request);
        }

        /// <summary>
        /// Security challenges and Play Protect scan requests are forwarded without a user ID being
        /// stamped.
        /// </summary>
        public Task<bool> SendSecurityChallengeToAndroidAsync(SecurityChallenge challenge)
        {
            return _emulatorAndroidUserRequestsController
                .SendSecurityChallengeToAndroidAsync(challenge);
        }

        public Task<bool> SendPlayProtectScanRequestAsync()
        {
            return _emulatorAndroidUserRequestsController.SendPlayProtectScanRequestAsync();
        }

        /// <summary>
        /// An explicit interface member, so it can be called only through
        /// IAndroidUserReadyControllerInternal and not through the public controller interface.
        /// </summary>
        Task IAndroidUserReadyControllerInternal.ResetPurchaseAuthSettingsAsync(ResetPurchaseAuthSettingsRequest request)
        {
            request.UserId = CreateAndroidUserIdForRequest();
            return _emulatorAndroidUserRequestsController.ResetPurchaseAuthSettingsAsync(request);
        }
    }
}

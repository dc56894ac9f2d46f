/*
 * Coordinates the single client process for the signed-in account: it picks which account to start
 * with, creates or resumes the process, and tears it down and restarts it when accounts are added
 * or removed, an instance is switched, or the client is stopped. Every start, add, remove, restart
 * and switch request goes through one starting guard, so overlapping requests are dropped rather
 * than queued. Creating or replacing the current process controller and its adopted scope happens
 * under a mutex. On activation it waits briefly for a Phenotype flags sync and checks out a flags
 * snapshot. It also subscribes to app library and emulator events that open a details page through
 * a deep link.
 */
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.ScopeHost;
using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Service.Launch;
using Google.Hpe.Service.RuntimeSettings;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Observables;
using Google.Play.Games.OmahaInteg;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Games.Service.Phenotype;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.Instances;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.Recorder.API;
using Google.Play.Games.Utils.AutoFactory;
using SignOutReason = Google.Hpe.Service.Accounts.SignOutReason;

namespace Google.Hpe.Service.Client
{
    /// <summary>
    /// Implementation that handles client process and account lifecycle roughly as follows:
    /// <ul>
    /// <li> The relevant <see cref="IClientProcessController"/> for the current account is started:
    ///   <ul>
    ///   <li> Initially (for the user's first launch) </li>
    ///   <li> During normal operation (upon the user switching accounts) </li>
    ///   <li> When added explicitly via the CLI (i.e. <see cref="AddAccountTestTask"/>) </li>
    ///   </ul>
    ///   This client controller and (typically) other systems in-process can then communicate with the started client
    ///   process via the controller until the current account changes (e.g. the user may switch accounts, requiring
    ///   another process), or the <see cref="IClientProcessInvalidationHelper.Stop"/> method is called (the client may
    ///   close for many reasons).
    /// <li> When the user is added (explicitly via the CLI, i.e. <see cref="AddAccountTestTask"/>):
    ///   Client starts and navigates to the Add Session tab </li>
    /// <li> When the user is removed (explicitly via the CLI, i.e. <see cref="RemoveAccountTestTask"/>):
    ///   The client for the removed account is killed if it exists.
    ///   A new client starts, with the next account activated (i.e. a navigation to Games tab). </li>
    /// </ul>
    /// </summary>
    public sealed class ClientController : Scope, IClientControllerTestInterface, IClientController,
        IClientProcessInvalidationHelper
    {
        /// <summary>
        /// Prefix joined with a slug in OpenDeepLinkDetailsPageAsync's sibling
        /// OpenDeepLinkSlugAsync to form a full deep link URL.
        /// </summary>
        private const string DeepLinkBase = "googleplaygames://deeplink/";

        private readonly IAccountsModule _accountsModule;
        private readonly IAppLibraryModule _appLibraryModule;
        private readonly IBattlestarEnvironment _battlestarEnvironment;
        /// <summary>
        /// Guards _currentClientProcessController and _currentClientProcessScope, which are read
        /// and replaced together when a process is created or invalidated.
        /// </summary>
        private readonly object _mutex = new object();
        private static readonly Logger _log = Logger.ForEnclosingType();

        /// <summary>
        /// Creates each new client process controller, which is given this object as its
        /// invalidation helper.
        /// </summary>
        private readonly IClientProcessController.IFactory _clientProcessControllerFactory;
        private readonly IDelayerLite _delayer;
        private readonly IEmulatorModule _emulatorModule;
        private readonly IInstancesModule _instancesModule;
        /// <summary>
        /// Started in the constructor and stopped in OnActive, so the reported setup metric covers
        /// construction through activation.
        /// </summary>
        private readonly Stopwatch _setupStopwatch;

        private readonly IIoOperations _ioOperations;
        private readonly LaunchArgs _launchArgs;
        private readonly IPhenotypeModule _phenotypeModule;
        private readonly IRecorderLogger _recorderLogger;
        private readonly IRuntimeSettingsModule _runtimeSettingsModule;

        /// <summary>
        /// Flags snapshot held for the controller's whole active lifetime and checked in only
        /// during invalidation.
        /// </summary>
        private BattlestarFlagsCheckout _battlestarFlagsCheckout;
        /// <summary>
        /// The latest process controller; it may already be invalid, which callers test through
        /// AsScope.IsValid before use.
        /// </summary>
        private IClientProcessController _currentClientProcessController;
        /// <summary>
        /// Adopted scope of the current process, invalidated by InvalidateClientProcessAsync before
        /// any account or instance change.
        /// </summary>
        private IAdopted<Scope> _currentClientProcessScope;
        private IInstancesController _instancesController;
        /// <summary>
        /// Set while a start-type operation runs so a second concurrent request returns at once
        /// instead of starting another process.
        /// </summary>
        private AtomicBoolean _isClientStarting;
        /// <summary>
        /// Task from the most recent emulator details navigation, exposed to tests; it stays null
        /// until the first such event arrives.
        /// </summary>
        private Task _playStoreDetailsNavigationRequestedTestInterfaceTask;

        /// <summary>
        /// Tasks of the most recent operations started from the invalidation helper methods, kept
        /// so tests can await their completion.
        /// </summary>
        public Task AddAccountTestTask { get; private set; }
        public Task OpenDetailsPageRequestedTask { get; private set; }
        public Task RemoveAccountTestTask { get; private set; }
        public Task RestartTestTask { get; private set; }
        public Task SwitchInstanceTestTask { get; private set; }
        /// <summary>
        /// Dependencies are injected; every argument is checked for null, and only the recorder
        /// module's global logger is kept.
        /// </summary>
        [AutoFactory(ReturnType = typeof(IClientController),
            FactoryBaseType = typeof(IClientController.IFactory))]
        private ClientController([Injected] IAccountsModule accountsModule, [Injected] IAppLibraryModule appLibraryModule,
            [Injected] IBattlestarEnvironment battlestarEnvironment,
            [Injected] IClientProcessController.IFactory clientProcessControllerFactory, [Injected] IDelayerLite delayer,
            [Injected] IEmulatorModule emulatorModule, [Injected] IInstancesModule instancesModule, [Injected] IIoOperations ioOperations,
            [Injected] LaunchArgs launchArgs, [Injected] IPhenotypeModule phenotypeModule, [Injected] IRecorderModule recorderModule,
            [Injected] IRuntimeSettingsModule runtimeSettingsModule) : base()
        {
            _setupStopwatch = Stopwatch.StartNew();
            _accountsModule = Require.NotNull(accountsModule);
            _appLibraryModule = Require.NotNull(appLibraryModule);
            _battlestarEnvironment = Require.NotNull(battlestarEnvironment);
            _clientProcessControllerFactory = Require.NotNull(clientProcessControllerFactory);
            _delayer = Require.NotNull(delayer);
            _emulatorModule = Require.NotNull(emulatorModule);
            _instancesModule = Require.NotNull(instancesModule);
            _ioOperations = Require.NotNull(ioOperations);
            _launchArgs = Require.NotNull(launchArgs);
            _phenotypeModule = Require.NotNull(phenotypeModule);
            _runtimeSettingsModule = Require.NotNull(runtimeSettingsModule);
            // Only the global recorder logger is stored; the recorder module itself is not kept.
            _recorderLogger = Require.NotNull(recorderModule).GlobalRecorderLogger;
        }

        /// <summary>
        /// Order matters here: the instances controller must be set before any start path reads the
        /// foreground instance, and flags are checked out before event handlers can trigger
        /// navigation.
        /// </summary>
        protected override async Task OnActivatingAsync()
        {

            (_instancesController, var phenotypeController) = await AddGuardiansAsync(_instancesModule.Controller,
                _phenotypeModule.Controller);

            await CheckoutPhenotypeFlagsAsync(phenotypeController);

            _appLibraryModule.OpenDetailsPageRequested += OnOpenDetailsPageRequested;
            _emulatorModule.PlayStoreDetailsNavigationRequested += OnPlayStoreDetailsNavigationRequested;
        }

        /// <summary>
        /// Runs once the scope becomes active, logging the elapsed setup time in milliseconds as a
        /// metric.
        /// </summary>
        protected override void OnActive()
        {
            _setupStopwatch.Stop();
            _recorderLogger.LogInstantEventWithMetric(
                BattlestarEventCode.BATTLESTAR_GOOGLE_PLAY_GAMES_PC_SERVICE_SETUP_COMPLETE,
                _setupStopwatch.ElapsedMilliseconds);
        }

        /// <summary>
        /// Undoes OnActivatingAsync: unsubscribes both handlers and checks the flags snapshot back
        /// in if one was taken, then returns the dependents' invalidation task unchanged.
        /// </summary>
        protected override Task OnInvalidatedAsync(Task dependentInvalidationTask)
        {
            _appLibraryModule.OpenDetailsPageRequested -= OnOpenDetailsPageRequested;
            _emulatorModule.PlayStoreDetailsNavigationRequested -= OnPlayStoreDetailsNavigationRequested;
            _battlestarFlagsCheckout?.CheckIn();
            return dependentInvalidationTask;
        }

        /// <summary>
        /// In test mode on the BssTacThin variant this returns a completed task with no process
        /// started; otherwise the start runs under the starting guard, so it also returns without
        /// starting if another start is in progress.
        /// </summary>
        public Task StartClientAsync(bool isUserRequested = true)
        {
            // BssTac Thin, client.exe launch should be skipped because it is not needed at the time.
            if (_launchArgs.IsTest &&
                _battlestarEnvironment.GetCurrentVariant() == InstallVariant.BssTacThin)
            {
                _log.Info($"Skipping client.exe launch in BssTac Thin mode (/test && NoEmulator).");
                return Task.CompletedTask;
            }
            return WithStartingLockAsync(() => InternalStartClientWithDefaultAccountAsync(isUserRequested));
        }

        /// <summary>
        /// Runs the given start operation only if no other one is running; the compare-and-set
        /// flips the flag from false to true atomically, so of two racing callers exactly one
        /// proceeds and the other logs and returns.
        /// </summary>
        private async Task WithStartingLockAsync(Func<Task> clientStartFunc)
        {
            if (!_isClientStarting.CompareAndSet(false, true))
            {
                _log.Info($"Client not starting due to startup already in progress");
                return;
            }
            try
            {
                await clientStartFunc();
            }
            finally
            {
                // Cleared in finally so a failed or cancelled start does not block all later
                // starts.
                _isClientStarting.Value = false;
            }
        }

        /// <summary>
        /// Chooses the account via GetExistingAccountToStartWithAsync, where null means no existing
        /// account, and starts or resumes the process for it.
        /// </summary>
        private async Task InternalStartClientWithDefaultAccountAsync(bool isUserRequested)
        {
            InternalStartClient(await GetExistingAccountToStartWithAsync(), isUserRequested);
        }

        /// <summary>
        /// A null account is passed through unchanged to the process factory, which is how the
        /// new-account path starts a client.
        /// </summary>
        private void InternalStartClient(Scoped<IAccountController> existingAccountToStartWith, bool isUserRequested)
        {
            GetOrCreateClientProcessScope(existingAccountToStartWith, isUserRequested);
        }

        /// <summary>
        /// Exposes this controller as a Scope for callers that hold only the interface.
        /// </summary>
        public Scope AsScope => this;

        /// <summary>
        /// If no valid process exists, the URL is saved as the continuation deep link and a client
        /// start is requested; otherwise the running process is resumed and asked to open the link.
        /// </summary>
        public async Task OpenDeepLinkAsync(string url)
        {
            // Acquire a reference to the current client process.
            var clientProcess = _currentClientProcessController;
            // This pattern matches both a null controller and one whose scope is no longer valid.
            if (clientProcess is not {AsScope: {IsValid: true}})
            {
                _log.Info($"Storing deep link and starting client");
                _runtimeSettingsModule.ContinuationDeepLink = url;
                await StartClientAsync();
                return;
            }

            _log.Info($"Client running, opening deep link");
            try
            {
                // The process can be invalidated between the validity check and this call; the
                // catch below handles that by keeping the link for the next start.
                await WhenActive(clientProcess.AsScopedController).BlockingCall(process =>
                {
                    process.Resume();
                    process.OpenDeepLink(url);
                });
            }
            catch (ScopeInvalidatedException)
            {
                // If the client process is invalidated, we will store the deep link for the next startup.
                _log.Info($"Client process invalidated, storing deep link for next startup");
                _runtimeSettingsModule.ContinuationDeepLink = url;
            }
        }

        public async Task OpenDeepLinkSlugAsync(string deepLinkSlug)
        {
            var url = DeepLinkBase + deepLinkSlug;
            await OpenDeepLinkAsync(url);
        }

        /// <summary>
        /// Tries the running client first; only if none is valid does it start one and retry once,
        /// warning when the second attempt also fails, which can happen when the start was skipped
        /// or dropped by the starting guard.
        /// </summary>
        public async Task LaunchSettingsAsync()
        {
            // Ask the running client to launch settings.
            var didOpenSettings = await TryOpenSettingsAsync();
            if (didOpenSettings)
            {
                return;
            }

            // If the client is not running, start the client.
            await StartClientAsync();

            // Ask the running client to launch settings again.
            didOpenSettings = await TryOpenSettingsAsync();

            // Warn on failure to open settings.
            if (!didOpenSettings)
            {
                _log.Warn($"Failed to open settings");
            }
        }

        public async Task OpenDeepLinkDetailsPageAsync(string packageName)
        {
            await OpenDeepLinkAsync("googleplaygames://deeplink/details?id=" + packageName);
        }

        /// <summary>
        /// Invoked through the helper interface; the work runs under the starting guard and its
        /// task is kept for tests.
        /// </summary>
        void IClientProcessInvalidationHelper.AddAccount()
        {
            AddAccountTestTask = WithStartingLockAsync(AddAccountAsync);
        }

        /// <summary>
        /// Tears down the current process before starting a new one with no account, which takes
        /// the new-account path in the process factory.
        /// </summary>
        private async Task AddAccountAsync()
        {
            await InvalidateClientProcessAsync(SingletonReason<UserContextChangedReason>.Instance);
            _log.Info($"Starting client for new account");
            InternalStartClient(null, true);
        }

        /// <summary>
        /// Runs the removal under the starting guard and keeps the task for tests.
        /// </summary>
        void IClientProcessInvalidationHelper.RemoveAccount(RemoveAccountRequest request)
        {
            _log.Info($"Removing account");
            RemoveAccountTestTask = WithStartingLockAsync(() => RemoveAccountAsync(request));
        }

        /// <summary>
        /// Stops the current process first, signs the account out with a user reason and waits for
        /// state to settle, then starts with whatever account GetExistingAccountToStartWithAsync
        /// picks next.
        /// </summary>
        private async Task RemoveAccountAsync(RemoveAccountRequest request)
        {
            await InvalidateClientProcessAsync(SingletonReason<UserContextChangedReason>.Instance);
            await SignOutAccountAndAwaitStateAsync(request.Email, SignOutReason.User);
            await InternalStartClientWithDefaultAccountAsync(true);
        }

        /// <summary>
        /// Called with an explicit next account, an email to remove, both, or neither; the restart
        /// runs under the starting guard.
        /// </summary>
        void IClientProcessInvalidationHelper.Restart(Scoped<IAccountController> nextAccountScope,
            string accountEmailForRemoval)
        {
            _log.Info($"Restarting client");
            RestartTestTask = WithStartingLockAsync(() => RestartAsync(nextAccountScope, accountEmailForRemoval));
        }

        private async Task RestartAsync(Scoped<IAccountController> nextAccountScope, string accountEmailForRemoval)
        {
            // The old process must be gone before sign-out or restart so two processes never run
            // for different accounts.
            await InvalidateClientProcessAsync(SingletonReason<UserContextChangedReason>.Instance);

            // If our restart is triggered by account removal, sign out the account.
            if (!string.IsNullOrEmpty(accountEmailForRemoval))
            {
                await SignOutAccountAndAwaitStateAsync(accountEmailForRemoval, SignOutReason.Startup);
            }

            // With no explicit account, the default selection logic decides which account to start
            // with.
            if (nextAccountScope != null)
            {
                _log.Info($"Starting client for specified account");
                InternalStartClient(nextAccountScope, true);
            }
            else
            {
                await InternalStartClientWithDefaultAccountAsync(true);
            }
        }

        /// <summary>
        /// Removes the account and then waits for state to settle: it clears the CEF cache when no
        /// accounts remain and waits until the foreground instance is no longer one owned by the
        /// removed account.
        /// </summary>
        private async Task SignOutAccountAndAwaitStateAsync(string email, SignOutReason reason)
        {
            // Read before removal, because the removal may invalidate the foreground instance and
            // its owner could no longer be checked afterwards.
            var foregroundInstanceScope = _instancesController.GetForegroundInstanceScope();

            InstanceId invalidatingFgInstanceId = null;
            if (foregroundInstanceScope.IsActive)
            {
                try
                {
                    // Yields the instance ID only when the foreground instance belongs to the
                    // email being removed; for any other owner it is null and no wait happens
                    // later.
                    invalidatingFgInstanceId = await WhenActive(foregroundInstanceScope).BlockingReturn(instance =>
                    {
                        // Return the instance ID for further re-checks only if it is owned by the target account.
                        return instance.AccountController.Email == email ? instance.InstanceId : null;
                    });
                }
                catch
                {
                    // Any failure while reading the foreground instance simply disables the later
                    // wait.
                    invalidatingFgInstanceId = null;
                }
            }

            // An already invalid scope skips removal but still reaches the cache and foreground
            // checks below.
            var accountScope = _accountsModule.GetAccountScope(email);
            if (accountScope.IsValid)
            {
                _log.Info($"Signing out account {email:PII}.");
                try
                {
                    // Removal itself may invalidate the account scope, so invalidation is
                    // inspected by reason in the catches below.
                    await WhenActive(accountScope).BlockingCall(a => { a.Remove(reason); });
                }
                catch (ScopeInvalidatedException) when (
                    accountScope.FindInvalidationReason() is AccountRemovedReason)
                {
                    _log.Warn($"Account removed prior to or during invalidation.");
                }
                catch (ScopeInvalidatedException e)
                {
                    _log.Warn($"Failed to remove account due to non-removal invalidation: {e:full}");
                    return;
                }

                _log.Info($"Successfully signed-out account {email:PII}");
            }

            // The cache is cleared when the removal reason says this was the last account, or when
            // the current accounts state lists zero accounts.
            if (accountScope.FindInvalidationReason() is AccountRemovedReason {IsLastAccount: true} ||
                (await _accountsModule.AccountsState.GetCurrentStateAsync(InvalidationToken)).Accounts.Count == 0)
            {
                _log.Info($"Attempting to clear cache due to no remaining accounts.");
                TryDeleteCefCache();
            }

            // Waits until the foreground instance ID differs from the removed account's instance;
            // the wait is bounded only by this controller's invalidation token.
            if (invalidatingFgInstanceId != null)
            {
                _log.Info($"Waiting for foreground instance {invalidatingFgInstanceId} to change.");
                await _instancesModule.ObservableState.WaitUntil(s => !invalidatingFgInstanceId.Equals(s.ForegroundInstanceId), InvalidationToken);
            }
        }

        /// <summary>
        /// Unlike the other helper methods, this invalidates the controller itself rather than only
        /// the current process scope, and it does not go through the starting guard.
        /// </summary>
        void IClientProcessInvalidationHelper.Stop()
        {
            _log.Info($"Stopping client");

            this.Invalidate(null);
        }

        /// <summary>
        /// Runs the switch under the starting guard and keeps the task for tests.
        /// </summary>
        void IClientProcessInvalidationHelper.SwitchInstance(SwitchInstanceRequest request)
        {
            _log.Info($"Switching instance to {request.InstanceId}");
            SwitchInstanceTestTask = WithStartingLockAsync(() => SwitchInstanceAsync(request));
        }

        /// <summary>
        /// Stops the current process, makes the requested instance the foreground one, and starts
        /// the client for that instance's account; if the instance is invalidated at any step, it
        /// falls back to the default account selection.
        /// </summary>
        private async Task SwitchInstanceAsync(SwitchInstanceRequest request)
        {
            await InvalidateClientProcessAsync(SingletonReason<UserContextChangedReason>.Instance);
            try
            {
                // The request's raw ID is wrapped in an InstanceId for lookup.
                var instanceScope = _instancesController.GetInstanceScope(new InstanceId(request.InstanceId));
                await WhenActive(instanceScope).BlockingCall(instance => instance.SetAsForeground());

                _log.Info($"Starting client for existing instance");
                // The account is read after SetAsForeground succeeds, so the started client
                // matches the new foreground instance.
                var existingAccountScope = await WhenActive(instanceScope)
                    .BlockingReturn(instance => instance.AccountController.GetEnclosingAccountScope());
                InternalStartClient(existingAccountScope, true);
            }
            catch (ScopeInvalidatedException)
            {
                _log.Warn($"Instance switch aborted due to instance invalidation");
                await InternalStartClientWithDefaultAccountAsync(true);
            }
        }

        /// <summary>
        /// Lets tests await the navigation started by the last emulator event; it returns null if
        /// none has arrived yet.
        /// </summary>
        Task IClientControllerTestInterface.ProcessPlayStoreDetailsNavigationRequestedEventAsync()
        {
            return _playStoreDetailsNavigationRequestedTestInterfaceTask;
        }

        /// <summary>
        /// Returns true only when a valid process existed and was asked to open settings; it never
        /// starts a client itself.
        /// </summary>
        private async Task<bool> TryOpenSettingsAsync()
        {
            // Acquire a reference to the current client process.
            var clientProcess = _currentClientProcessController;
            if (clientProcess is not {AsScope: {IsValid: true}})
            {
                // Do not start the client automatically. The caller will do the client startup.
                return false;
            }

            // Ask the client process to open settings, and resume it in case the caller asked us to switch to the running client process (e.g. mini app, notification).
            await clientProcess.OpenSettingsAsync();
            // Resume is called after the settings request completes.
            clientProcess.Resume();
            return true;
        }

        /// <summary>
        /// Account selection: with no accounts whose scope is valid it returns null; when none of
        /// them is onboarded it picks the first in enumeration order; otherwise it uses the
        /// foreground instance's account, falling back to null if that instance is invalidated.
        /// </summary>
        private async Task<Scoped<IAccountController>> GetExistingAccountToStartWithAsync()
        {
            // Accounts from the state whose scope has already become invalid are filtered out, so
            // a just-removed account is not picked.
            var accounts =
                (await _accountsModule.AccountsState.GetCurrentStateAsync(InvalidationToken)).Accounts.Values.Where(
                    a => _accountsModule.GetAccountScope(a.Email).IsValid).ToList();

            if (accounts.Count == 0)
            {
                _log.Info($"Starting client for first account");
                return null;
            }

            // For example, with two accounts both having IsOnboarded false, the first one listed
            // is returned so onboarding can continue; if either is onboarded, the foreground
            // instance decides instead.
            if (accounts.All(account => !account.IsOnboarded))
            {
                _log.Info($"Starting client for existing account that has not completed onboarding");
                return _accountsModule.GetAccountScope(accounts.First().Email);
            }

            try
            {
                return await WhenActive(_instancesController.GetForegroundInstanceScope()).BlockingReturn(
                    instance =>
                    {
                        _log.Info($"Starting client for existing account");
                        return instance.AccountController.GetEnclosingAccountScope();
                    });
            }
            catch (ScopeInvalidatedException)
            {
                _log.Warn($"Could not start client for foreground instance due to invalidation");
            }

            _log.Info($"Starting client for new account");
            return null;
        }

        /// <summary>
        /// Resumes the existing process if its scope is still valid; otherwise creates a new
        /// process controller and adopts its scope. The whole check-and-replace runs under the
        /// mutex so two callers cannot both create processes.
        /// </summary>
        private void GetOrCreateClientProcessScope(Scoped<IAccountController> existingAccountToStartWith,
            bool isUserRequested)
        {
            using (Lock.On(_mutex))
            {
                if (_currentClientProcessController?.AsScope.IsValid == true)
                {
                    WhenActive(_currentClientProcessController.AsScopedController)
                        .BlockingCall(clientProcess => clientProcess.Resume());
                    // The suffix is added only when an account was requested, noting that the
                    // running process is kept instead of starting one for that account.
                    _log.Info(
                        $"Client process already running {(existingAccountToStartWith != null ? "not starting new process for account" : "")}");
                    return;
                }

                // The previous controller is passed along; on this path it is either null or no
                // longer valid.
                var clientProcess = _clientProcessControllerFactory.Create(this, existingAccountToStartWith,
                    _currentClientProcessController, isUserRequested);

                // The scope is adopted before the controller field is published, and both are
                // updated under the same lock.
                _currentClientProcessScope = Adopt(clientProcess.AsScope);
                _currentClientProcessController = clientProcess;
            }
        }

        /// <summary>
        /// Invalidates the current process scope with the given reason and returns a task that
        /// completes once that scope has finished invalidating, so callers can await full teardown
        /// before starting another process.
        /// </summary>
        private Task InvalidateClientProcessAsync(IScopeInvalidationReason scopeInvalidationReason)
        {
            using (Lock.On(_mutex))
            {
                _currentClientProcessScope.Invalidate(scopeInvalidationReason);
                return _currentClientProcessScope.Scope.WaitForInvalidationAsync();
            }
        }

        /// <summary>
        /// Waits at most about one second for an initial flags sync, then checks out a snapshot
        /// regardless of the sync outcome.
        /// </summary>
        private async Task CheckoutPhenotypeFlagsAsync(IPhenotypeController phenotypeController)
        {
            await PhenotypeFlagsInitialSyncAttemptAsync();

            _log.Info($"Checking out Phenotype flags");
            // Do not check in until we are being shut down
            _battlestarFlagsCheckout = phenotypeController.CheckOutFlagsSnapshot(
                IPhenotypeModule.SnapshotUseSite.Core);
        }

        /// <summary>
        /// Races the initial sync against a one-second cancellation; for example, a sync finishing
        /// in 300 ms logs its outcome with a 300 ms metric, while one still pending at about 1000
        /// ms lands in the timeout branch instead.
        /// </summary>
        private async Task PhenotypeFlagsInitialSyncAttemptAsync()
        {
            using var initialSyncCancelationTokenSource = new CancellationTokenSource();
            // The cancel-after task is not awaited; the token source is disposed when this method
            // returns.
            _ = initialSyncCancelationTokenSource.CancelAfterAsync(_delayer, TimeSpan.FromSeconds(1));
            
            var initialSyncStopwatch = Stopwatch.StartNew();

            try
            {
                _log.Info($"Waiting for initial Phenotype flags sync attempt to finish");
                // The outcome value is also sent as a numeric descriptor together with the elapsed
                // milliseconds.
                var initialSyncOutcome = await _phenotypeModule.BestEffortWaitForInitialSyncAsync(initialSyncCancelationTokenSource.Token);
                _recorderLogger.LogInstantEventWithDescriptorAndMetric(
                    BattlestarEventCode.BATTLESTAR_GOOGLE_PLAY_GAMES_PC_SERVICE_FLAGS_SYNC_ATTEMPT_OUTCOME_RECEIVED,
                    (long)initialSyncOutcome, initialSyncStopwatch.ElapsedMilliseconds);
                _log.Info($"Initial Phenotype flags sync outcome: {initialSyncOutcome}");
            }
            catch (OperationCanceledException)
            {
                _log.Info($"Timed out waiting for initial Phenotype flags sync attempt");
                initialSyncStopwatch.Stop();
                
                _recorderLogger.LogInstantEventWithMetric(
                    BattlestarEventCode.BATTLESTAR_GOOGLE_PLAY_GAMES_PC_SERVICE_FLAGS_SYNC_TIMEOUT_REACHED,
                    initialSyncStopwatch.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// Kept in a property so the navigation started by this synchronous handler can be
        /// observed.
        /// </summary>
        private void OnOpenDetailsPageRequested(object sender, OpenDetailsPageArgs e)
        {
            OpenDetailsPageRequestedTask = OpenDeepLinkDetailsPageAsync(e.PackageName);
        }

        /// <summary>
        /// Emulator requests for a Play Store details page are redirected to the client's own
        /// details deep link.
        /// </summary>
        private void OnPlayStoreDetailsNavigationRequested(object sender, PlayStoreDetailsNavigationArgs e)
        {
            // Set synchronously before the navigation starts, so the event raiser sees it as
            // handled whatever the navigation's outcome.
            e.Handled = true;
            _playStoreDetailsNavigationRequestedTestInterfaceTask = OpenDeepLinkDetailsPageAsync(e.PackageName);
        }

        /// <summary>
        /// Deletes the CEF directory under local app data recursively; any exception is logged as
        /// an error and not rethrown.
        /// </summary>
        private void TryDeleteCefCache()
        {
            try
            {
                _ioOperations.DeleteDirectory(Path.Combine(_battlestarEnvironment.LocalAppDataDir, "CEF"), true);
                _log.Info($"Deleted CEF cache");
            }
            catch (Exception e)
            {
                _log.Error($"Unable to delete CEF cache: {e}");
            }
        }

        /// <summary>
        /// Builds a ClientController from the same twelve dependencies as the private constructor,
        /// which performs the null checks.
        /// </summary>
        public class Factory : IClientController.IFactory
        {
            private readonly IAccountsModule _accountsModule;
            private readonly IAppLibraryModule _appLibraryModule;
            private readonly IBattlestarEnvironment _battlestarEnvironment;
            private readonly IClientProcessController.IFactory _clientProcessControllerFactory;
            private readonly IDelayerLite _delayer;
            private readonly IEmulatorModule _emulatorModule;
            private readonly IInstancesModule _instancesModule;
            private readonly IIoOperations _ioOperations;
            private readonly LaunchArgs _launchArgs;
            private readonly IPhenotypeModule _phenotypeModule;
            private readonly IRecorderModule _recorderModule;
            private readonly IRuntimeSettingsModule _runtimeSettingsModule;

            /// <summary>
            /// Stores the dependencies as given; nothing is validated until Create calls the
            /// constructor.
            /// </summary>
            public Factory(IAccountsModule accountsModule, IAppLibraryModule appLibraryModule, IBattlestarEnvironment battlestarEnvironment, IClientProcessController.IFactory clientProcessControllerFactory, IDelayerLite delayer, IEmulatorModule emulatorModule, IInstancesModule instancesModule, IIoOperations ioOperations, LaunchArgs launchArgs, IPhenotypeModule phenotypeModule, IRecorderModule recorderModule, IRuntimeSettingsModule runtimeSettingsModule)
            {
                _accountsModule = accountsModule;
                _appLibraryModule = appLibraryModule;
                _battlestarEnvironment = battlestarEnvironment;
                _clientProcessControllerFactory = clientProcessControllerFactory;
                _delayer = delayer;
                _emulatorModule = emulatorModule;
                _instancesModule = instancesModule;
                _ioOperations = ioOperations;
                _launchArgs = launchArgs;
                _phenotypeModule = phenotypeModule;
                _recorderModule = recorderModule;
                _runtimeSettingsModule = runtimeSettingsModule;
            }

            /// <summary>
            /// Each call returns a new, separate controller instance sharing the stored
            /// dependencies.
            /// </summary>
            public IClientController Create()
            {
                return new ClientController(_accountsModule, _appLibraryModule, _battlestarEnvironment, _clientProcessControllerFactory, _delayer, _emulatorModule, _instancesModule, _ioOperations, _launchArgs, _phenotypeModule, _recorderModule, _runtimeSettingsModule);
            }

        }
    }
}

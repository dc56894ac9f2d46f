/*
 * Runs one client process for the lifetime of a scope. Activation waits for any previous
 * controller to end, checks the client files, starts the process through a wrapper and wires up
 * IPC, state sync and listeners. It then gets an account, either the one passed in or one from the
 * sign-in page and add-account flow. OnActiveAsync loops to keep that account authenticated and
 * onboarded, and hosts an active-instance controller until its scope ends. Public calls send
 * navigation to the process over the wrapper's IPC dispatcher. Invalidation detaches handlers,
 * marks the client not running, exits the process and removes or cancels an account that never
 * finished onboarding.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Service.Errors;
using Google.Hpe.Service.Instances;
using Google.Hpe.Service.Phenotype;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Play.Games.DIUtils;
using Google.Play.Games.Ipc;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Ipc;
using Google.Play.Games.Service.Phenotype;
using Google.Hpe.Service.Properties;
using Google.Play.Games.Service.Recorder.API;
using Google.Play.Games.Service.Recorder.API.MetricsAttribution;
using Google.Play.Games.Service.Resources;
using Google.Play.Games.Service.UI;
using Google.Play.Games.Utils.AutoFactory;

namespace Google.Hpe.Service.Client
{
    public sealed class ClientProcessController : Scope, IClientProcessController
    {
        /// <summary>
        /// Captures the shared injected services once, so each Create call only adds the per-launch
        /// arguments before calling the private constructor.
        /// </summary>
        public class Factory : IClientProcessController.IFactory
        {
            public Factory(
                IAccountsModule accountsModule,
                IActiveInstanceClientControllerFactory activeInstanceClientControllerFactory,
                IAppLibraryModule appLibraryModule,
                IClientAccountInitializer.IFactory clientAccountInitializerFactory,
                ClientProcessControllerIpcHandler.Factory ipcHandlerFactory,
                IClientProcessWrapper.IFactory clientProcessWrapperFactory,
                IDialogService dialogService,
                IStateObservable<ErrorCode> errorStateObservable,
                Instances.IInstancesModule instancesModule,
                IIoOperations ioOperations,
                ILocalStateModule localStateModule,
                IMetricsAttributionModule metricsAttributionModule,
                IPhenotypeModule phenotypeModule,
                Theme.API.IThemeModule themeModule,
                IRecorderModule recorderModule,
                RuntimeSettings.IRuntimeSettingsModule runtimeSettingsModule,
                UserSettings.IUserSettingsModule userSettingsModule,
                IResolvable<IClient2ProcessWrapperFactory> client2ProcessWrapperFactoryResolvable,
                ILibraryStatePublisher.IFactory libraryStatePublisherFactory,
                IClientStateModule clientStateModule)
            {
                _accountsModule = accountsModule;
                _activeInstanceClientControllerFactory = activeInstanceClientControllerFactory;
                _appLibraryModule = appLibraryModule;
                _clientAccountInitializerFactory = clientAccountInitializerFactory;
                _ipcHandlerFactory = ipcHandlerFactory;
                _clientProcessWrapperFactory = clientProcessWrapperFactory;
                _dialogService = dialogService;
                _errorStateObservable = errorStateObservable;
                _instancesModule = instancesModule;
                _ioOperations = ioOperations;
                _localStateModule = localStateModule;
                _metricsAttributionModule = metricsAttributionModule;
                _phenotypeModule = phenotypeModule;
                _themeModule = themeModule;
                _recorderModule = recorderModule;
                _runtimeSettingsModule = runtimeSettingsModule;
                _userSettingsModule = userSettingsModule;
                _client2ProcessWrapperFactoryResolvable = client2ProcessWrapperFactoryResolvable;
                _libraryStatePublisherFactory = libraryStatePublisherFactory;
                _clientStateModule = clientStateModule;
            }

            /// <summary>
            /// A non-null previousClientProcessController makes the new controller wait in
            /// OnActivatingAsync until the old scope is invalidated before it starts its own
            /// process. isUserRequested is passed on to the client state module when the client is
            /// marked running.
            /// </summary>
            public IClientProcessController Create(
                IClientProcessInvalidationHelper clientProcessInvalidationHelper,
                Scoped<IAccountController> existingAccountToStartWith,
                IClientProcessController previousClientProcessController = null,
                bool isUserRequested = true)
            {
                return new ClientProcessController(
                    _accountsModule,
                    _activeInstanceClientControllerFactory,
                    _appLibraryModule,
                    _clientAccountInitializerFactory,
                    _ipcHandlerFactory,
                    _clientProcessWrapperFactory,
                    _dialogService,
                    _errorStateObservable,
                    _instancesModule,
                    _ioOperations,
                    _localStateModule,
                    _metricsAttributionModule,
                    _phenotypeModule,
                    _themeModule,
                    _recorderModule,
                    _runtimeSettingsModule,
                    _userSettingsModule,
                    _client2ProcessWrapperFactoryResolvable,
                    _libraryStatePublisherFactory,
                    _clientStateModule,
                    clientProcessInvalidationHelper,
                    existingAccountToStartWith,
                    previousClientProcessController,
                    isUserRequested);
            }

            private readonly IAccountsModule _accountsModule;
            private readonly IActiveInstanceClientControllerFactory _activeInstanceClientControllerFactory;
            private readonly IAppLibraryModule _appLibraryModule;
            private readonly IClientAccountInitializer.IFactory _clientAccountInitializerFactory;
            private readonly ClientProcessControllerIpcHandler.Factory _ipcHandlerFactory;
            private readonly IClientProcessWrapper.IFactory _clientProcessWrapperFactory;
            private readonly IDialogService _dialogService;
            private readonly IStateObservable<ErrorCode> _errorStateObservable;
            private readonly Instances.IInstancesModule _instancesModule;
            private readonly IIoOperations _ioOperations;
            private readonly ILocalStateModule _localStateModule;
            private readonly IMetricsAttributionModule _metricsAttributionModule;
            private readonly IPhenotypeModule _phenotypeModule;
            private readonly Theme.API.IThemeModule _themeModule;
            private readonly IRecorderModule _recorderModule;
            private readonly RuntimeSettings.IRuntimeSettingsModule _runtimeSettingsModule;
            private readonly UserSettings.IUserSettingsModule _userSettingsModule;
            private readonly IResolvable<IClient2ProcessWrapperFactory> _client2ProcessWrapperFactoryResolvable;
            private readonly ILibraryStatePublisher.IFactory _libraryStatePublisherFactory;
            private readonly IClientStateModule _clientStateModule;
        }

        /// <summary>
        /// Every injected service and the invalidation helper must be non-null, or Require.NotNull
        /// rejects them. existingAccountToStartWith and previousClientProcessController may be
        /// null. A null account makes activation fall back to the sign-in page or the add-account
        /// flow.
        /// </summary>
        [AutoFactory(ReturnType = typeof(IClientProcessController), FactoryBaseType = typeof(IClientProcessController.IFactory))]
        private ClientProcessController(
            [Injected] IAccountsModule accountsModule,
            [Injected] IActiveInstanceClientControllerFactory activeInstanceClientControllerFactory,
            [Injected] IAppLibraryModule appLibraryModule,
            [Injected] IClientAccountInitializer.IFactory clientAccountInitializerFactory,
            [Injected] ClientProcessControllerIpcHandler.Factory ipcHandlerFactory,
            [Injected] IClientProcessWrapper.IFactory clientProcessWrapperFactory,
            [Injected] IDialogService dialogService,
            [Injected] IStateObservable<ErrorCode> errorStateObservable,
            [Injected] Instances.IInstancesModule instancesModule,
            [Injected] IIoOperations ioOperations,
            [Injected] ILocalStateModule localStateModule,
            [Injected] IMetricsAttributionModule metricsAttributionModule,
            [Injected] IPhenotypeModule phenotypeModule,
            [Injected] Theme.API.IThemeModule themeModule,
            [Injected] IRecorderModule recorderModule,
            [Injected] RuntimeSettings.IRuntimeSettingsModule runtimeSettingsModule,
            [Injected] UserSettings.IUserSettingsModule userSettingsModule,
            [Injected] IResolvable<IClient2ProcessWrapperFactory> client2ProcessWrapperFactoryResolvable,
            [Injected] ILibraryStatePublisher.IFactory libraryStatePublisherFactory,
            [Injected] IClientStateModule clientStateModule,
            IClientProcessInvalidationHelper clientProcessInvalidationHelper,
            Scoped<IAccountController> existingAccountToStartWith,
            IClientProcessController previousClientProcessController = null,
            bool isUserRequested = true)
        {
            // The stopwatch starts before anything else, so both the launch metric and the
            // first-navigation metric measure from construction.
            _clientStartupTimer = Stopwatch.StartNew();

            _accountsModule = Require.NotNull(accountsModule);
            _existingAccountToStartWith = existingAccountToStartWith;
            _activeInstanceClientControllerFactory = Require.NotNull(activeInstanceClientControllerFactory);
            _appLibraryModule = Require.NotNull(appLibraryModule);
            _clientStateModule = Require.NotNull(clientStateModule);
            _ipcHandlerFactory = Require.NotNull(ipcHandlerFactory);
            _clientAccountInitializerFactory = Require.NotNull(clientAccountInitializerFactory);
            _clientProcessInvalidationHelper = Require.NotNull(clientProcessInvalidationHelper);
            _clientProcessWrapperFactory = Require.NotNull(clientProcessWrapperFactory);
            _dialogService = Require.NotNull(dialogService);
            _errorStateObservable = Require.NotNull(errorStateObservable);
            _instancesModule = Require.NotNull(instancesModule);
            _ioOperations = Require.NotNull(ioOperations);
            _localStateModule = Require.NotNull(localStateModule);
            _metricsAttributionModule = Require.NotNull(metricsAttributionModule);
            _phenotypeModule = Require.NotNull(phenotypeModule);
            _themeModule = Require.NotNull(themeModule);
            _previousClientProcessController = previousClientProcessController;
            _client2ProcessWrapperFactory = Require.NotNull(client2ProcessWrapperFactoryResolvable);
            _recorderModule = Require.NotNull(recorderModule);
            _runtimeSettingsModule = Require.NotNull(runtimeSettingsModule);
            _userSettingsModule = Require.NotNull(userSettingsModule);
            _libraryStatePublisherFactory = Require.NotNull(libraryStatePublisherFactory);
            _recorderLogger = _recorderModule.GlobalRecorderLogger;
            _isUserRequested = isUserRequested;

            // Provides this controller as a scoped value only while this scope is active.
            AsScopedController = WhenActive(this).JustProvide((IClientProcessController)this);
        }

        /// <summary>
        /// Guardians on flags, user settings, app library and instances come first, so invalidation
        /// of any of them ends this scope. Early returns after Invalidate leave OnInvalidatedAsync
        /// to clean up only what was already created, which is why it null-checks its fields.
        /// </summary>
        protected override async Task OnActivatingAsync()
        {
            (_phenotypeFlagsController, var userSettingsController, _appLibraryController) = await AddGuardiansAsync(
                _phenotypeModule.FlagsController,
                _userSettingsModule.Controller,
                _appLibraryModule.Controller,
                _instancesModule.Controller);

            // With no previous controller this awaits a completed task, so the first launch does
            // not wait.
            await (_previousClientProcessController?.AsScope.WaitForInvalidationAsync() ?? Task.CompletedTask);

            // A failed check has already shown an error dialog, so invalidating here stops
            // activation before any process exists.
            if (!CheckRequiredAndCheckedClientFiles())
            {
                Invalidate();
                return;
            }

            var theme = await _themeModule.ThemeState.GetCurrentStateAsync(InvalidationToken);

            // Reads the flag value and discards it.
            _ = _phenotypeFlagsController.Flags.ClientFeature.EnableClient2;

            _clientProcessWrapper = _clientProcessWrapperFactory.Create(
                _phenotypeFlagsController.Flags.ClientFeature.HomeUrl,
                theme);
            // Subscribed before the start so that an exit during startup still invalidates this
            // scope.
            _clientProcessWrapper.Exited += ClientProcessExited;
            if (!TryStartOrResumeClient())
            {
                Invalidate();
                return;
            }

            // Time from construction to a successful start, logged as the launch metric.
            var elapsedTime = _clientStartupTimer.ElapsedMilliseconds;
            _recorderLogger.LogInstantEventWithMetric(BattlestarEventCode.GE_CLIENT_PROCESS_LAUNCHED, elapsedTime);

            // _recorderState must be set before InitializeClientAsync, because
            // SyncSessionInvariants reads it on a worker thread.
            var recorderState = await AddGuardiansAsync(_recorderModule.RecorderState);
            _recorderState = recorderState;
            if (_existingAccountToStartWith != null)
            {
                // Guarding the passed-in account ties this scope to it, so its invalidation also
                // ends this client.
                _accountController = await AddGuardiansAsync(_existingAccountToStartWith);
            }
            // Creates _ipcHandler and _libraryStatePublisher, which the account handlers and the
            // active-instance controller use later.
            await InitializeClientAsync(userSettingsController, _accountController);

            // Built only after the process has started, because it needs the wrapper's IPC
            // dispatcher.
            _clientAccountInitializer = _clientAccountInitializerFactory.Create(
                _clientProcessInvalidationHelper,
                _clientStartupTimer,
                _clientProcessWrapper.IpcDispatcher);

            // Without a passed-in account, the sign-in page is shown only when no accounts are
            // stored. If its wait returns false, activation returns with no account and no
            // handlers registered. For example, with one stored account and none passed in, the
            // page is skipped and the add-account flow starts directly.
            if (_accountController == null)
            {
                if ((await _accountsModule.AccountsState.GetCurrentStateAsync(InvalidationToken)).Accounts.Count == 0
                    && !await _clientAccountInitializer.OpenSignInPageAndWaitForLoginRequestAsync(InvalidationToken))
                {
                    return;
                }

                _accountController = await AddGuardiansAsync(StartAddAccountFlow());
            }

            // Registered last, once _accountController is known.
            _ipcHandler.RegisterActiveAccountRequestHandlers(_accountController);
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, the loop breaks when the account is not
        /// authenticated and the sign-in wait returns false. Otherwise it breaks when
        /// EnsureAuthenticatedOnboardedClientAsync returns false. When both pass, it hosts the
        /// active-instance controller and repeats once that controller's scope ends, for as long as
        /// this scope stays active.
        /// </summary>
        protected override async Task OnActiveAsync()
        {
            while (IsActive)
            {
                // Reset on each pass, so OpenDeepLink stores links as a continuation until this
                // pass's callback fires.
                _isPostAuthenticationNavigationRequestSent = false;
                if (!_accountController.IsAuthenticated && !await _clientAccountInitializer.OpenSignInPageAndWaitForLoginRequestAsync(InvalidationToken)
                    || !await _clientAccountInitializer.EnsureAuthenticatedOnboardedClientAsync(
                        _accountController,
                        () =>
                        {
                            // Once this runs, OpenDeepLink sends navigation directly instead of
                            // storing the link.
                            _isPostAuthenticationNavigationRequestSent = true;
                        },
                        InvalidationToken))
                {
                    break;
                }

                // Blocks until the active-instance controller's scope is invalidated.
                await RunClientWhileAccountActiveAsync(_accountController.GetAuthenticatedScope());
            }
        }

        protected override async Task OnInvalidatedAsync(Task dependentInvalidationTask)
        {
            // Each field may be null if activation stopped early, hence the null checks throughout
            // this method.
            _ipcHandler?.Dispose();
            // Runs even if the client was never marked running.
            _clientStateModule.Mutation.ToNotRunning();
            if (_appLibraryController != null)
            {
                _appLibraryController.RequestForegroundControl -= AllowForegroundWindow;
            }
            if (_clientProcessWrapper != null)
            {
                // Unhooked before Exit so the handler does not react to the shutdown this method
                // causes. Exit itself runs on the thread pool through Task.Run and is awaited.
                _clientProcessWrapper.Exited -= ClientProcessExited;
                await Task.Run(() => _clientProcessWrapper.Exit());
            }

            // Runs after the process has exited, deciding the fate of an account left mid-flow.
            CleanupAccount();
        }

        public Scope AsScope => this;

        public Scoped<IClientProcessController> AsScopedController { get; }

        /// <summary>
        /// The checks run in order. Inactive, or needing re-auth, drops the link. Before the
        /// post-authentication callback fires, the link is stored as ContinuationDeepLink. While
        /// onboarding is in progress, it is dropped. Otherwise it is sent. For example, an
        /// authenticated account whose callback has not yet fired gets the URL stored rather than
        /// navigated.
        /// </summary>
        public void OpenDeepLink(string url)
        {
            if (!IsActive)
            {
                _log.Info($"Dropping deep link due to inactive scope");
            }
            else if (!_accountController.IsAuthenticated)
            {
                _log.Info($"Dropping deep link due to re-auth required");
            }
            else if (!_isPostAuthenticationNavigationRequestSent)
            {
                _log.Info($"Setting continuation deeplink to {url}");
                _runtimeSettingsModule.ContinuationDeepLink = url;
            }
            else if (!_accountController.IsOnboarded)
            {
                _log.Info($"Dropping deep link due to inprogress onboarding");
            }
            else
            {
                _log.Info($"Opening deep link to {url}");
                SendClientNavigateRequest(new ClientNavigateRequest { DeepLink = new ClientNavigateRequest.Types.DeepLink { Url = url } });
            }
        }

        public void OpenPostGameSurvey(OpenPostGameSurveyRequest request)
        {
            // Check.True rejects calls while the scope is not active. The request's response
            // callback ignores the result.
            Check.True(IsActive, "Scope must be active to open the post-game survey.");

            _log.Info($"Opening post game survey for {request.PackageName}");
            _clientProcessWrapper.IpcDispatcher.Request(IpcMethods.OpenPostGameSurvey, request, _ => { });
        }

        public async Task OpenSettingsAsync()
        {
            // Wait until client is running to redirect via IPC
            try
            {
                // Waits until the client module reports running. Cancellation of InvalidationToken
                // ends the wait, and the method returns without navigating.
                await _clientStateModule.ObservableClientModuleState.WaitUntil(
                    state => state.IsRunning(),
                    InvalidationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            // When the scope is not yet active, no add-account flow has started and no account was
            // passed in, the unauthenticated settings link is sent directly. Every other case goes
            // through OpenDeepLink and its checks.
            if (!IsActive && !_isAddingAccount && _existingAccountToStartWith == null)
            {
                _log.Info($"Opening deep link to unauthenticated settings");
                SendClientNavigateRequest(new ClientNavigateRequest
                {
                    DeepLink = new ClientNavigateRequest.Types.DeepLink
                    {
                        Url = "googleplaygames://deeplink/auth/settings",
                    }
                });
                return;
            }

            OpenDeepLink("googleplaygames://deeplink/settings");
        }

        public void Resume()
        {
            // Requires a scope that is not yet invalidated. Before activation creates the wrapper,
            // the call only logs and returns.
            Check.True(IsValid, "Scope must be valid to resume the client process.");

            if (_clientProcessWrapper == null)
            {
                _log.Info($"Could not resume because client process does not exist.");
                return;
            }
            // A failed start has already shown a dialog; invalidating here ends this controller.
            if (!TryStartOrResumeClient())
            {
                Invalidate();
            }
        }

        /// <summary>
        /// Looks for the listed files in the directory of the configured client executable. Any
        /// missing required file logs an error, shows a dialog and returns false. Missing checked
        /// files only log warnings and still return true; for example, only vulkan-1.dll missing
        /// logs one warning and the missing-files event, then returns true. The dialogs are not
        /// awaited.
        /// </summary>
        private bool CheckRequiredAndCheckedClientFiles()
        {
            string clientDirectory;
            try
            {
                // GetDirectoryName can return null, for example for a root path. The throw sends
                // that case to the catch, which shows the FailedToStartClient dialog.
                clientDirectory = Path.GetDirectoryName(Settings.Default.ClientExecutable) ??
                    throw new InvalidOperationException("Client executable path misconfigured");

                var missingRequired = false;
                // Logs every missing file, not just the first.
                foreach (var file in _requiredClientFiles.Where(@file => !_ioOperations.FileExists(Path.Combine(clientDirectory, @file))))
                {
                    _log.Error($"Missing client file {file}; client cannot start.");
                    missingRequired = true;
                }

                var missingChecked = false;
                foreach (var file in _checkedClientFiles.Where(@file => !_ioOperations.FileExists(Path.Combine(clientDirectory, @file))))
                {
                    _log.Warn($"Missing client file {file}; client operation may be affected.");
                    missingChecked = true;
                }

                // Logs one event however many files are missing, from either list.
                if (missingRequired || missingChecked)
                {
                    _recorderLogger.LogInstantEvent(BattlestarEventCode.GO_GUARDIAN_CLIENT_MISSING_FILES);
                }

                if (missingRequired)
                {
                    _dialogService.ShowThemedDialogAsync(new DialogModel
                    {
                        Header = StringResources.GenericErrorWithErrorCodeTitle,
                        Body = StringResources.GenericErrorWithErrorCodeDialogText_v2025.Replace(
                            "{ERROR_CODE}",
                            ErrorCodes.RequiredClientFilesMissing.Value),
                        PrimaryAction = StringResources.GenericYesButtonText
                    }, CancellationToken.None);
                    return false;
                }
            }
            catch (Exception ex)
            {
                _log.Error($"Start client failed: error checking for required client files: {ex}");
                _dialogService.ShowThemedDialogAsync(new DialogModel
                {
                    Header = StringResources.GenericErrorWithErrorCodeTitle,
                    Body = StringResources.GenericErrorWithErrorCodeDialogText_v2025.Replace(
                            "{ERROR_CODE}",
                            ErrorCodes.FailedToStartClient.Value),
                    PrimaryAction = StringResources.GenericYesButtonText
                }, CancellationToken.None);
                return false;
            }

            return true;
        }

        private void ClientProcessExited(object sender, EventArgs e)
        {
            // Ignores Exited events from any wrapper other than the current one.
            if (sender != _clientProcessWrapper)
            {
                return;
            }

            // Invalidates with a dedicated reason so the exit can be told apart from other
            // invalidations.
            Invalidate(SingletonReason<ClientProcessExitedReason>.Instance);
        }

        /// <summary>
        /// Shared by activation and Resume. Any exception from StartOrResume becomes a logged
        /// error, a dialog and a false result; the caller then invalidates.
        /// </summary>
        private bool TryStartOrResumeClient()
        {
            try
            {
                _clientProcessWrapper.StartOrResume();
                return true;
            }
            catch (Exception ex)
            {
                _log.Error($"Exception when starting client: {ex}");
                _dialogService.ShowThemedDialogAsync(new DialogModel
                {
                    Header = StringResources.GenericErrorWithErrorCodeTitle,
                    Body = StringResources.GenericErrorWithErrorCodeDialogText_v2025.Replace(
                        "{ERROR_CODE}",
                        ErrorCodes.FailedToStartClient.Value),
                    PrimaryAction = StringResources.GenericYesButtonText
                }, CancellationToken.None);
                return false;
            }
        }

        private async Task InitializeClientAsync(UserSettings.IUserSettingsController userSettingsController, IAccountController accountController)
        {
            // Both listeners are started without being awaited. They run until InvalidationToken
            // is cancelled.
            StartErrorStateListenerAsync();
            StartSendingUserSettingsUpdatesAsync();
            _appLibraryController.RequestForegroundControl += AllowForegroundWindow;

            // Marks the client running before the IPC handler is hosted.
            InitializeClientProcessState();

            // Host ties the handler to this scope; OnInvalidatedAsync also disposes it directly.
            _ipcHandler = Host(_ipcHandlerFactory.Create(
                userSettingsController,
                _appLibraryController,
                _clientProcessInvalidationHelper,
                _clientProcessWrapper.IpcDispatcher));

            // Runs on a worker in parallel with the instance lookup and the local-state sync. It
            // is awaited last, so its exceptions surface there.
            var syncSessionInvariantsTask = Task.Run(() => SyncSessionInvariants(accountController));

            // May be null, and SetActiveInstance then receives null.
            var instanceId = await GetInstanceIdToStartWithAsync();
            _localStateModule.SetActiveInstance(instanceId);
            _libraryStatePublisher = _libraryStatePublisherFactory.Create(
                instanceId, _phenotypeFlagsController, _clientProcessWrapper.IpcDispatcher);
            // Adopt ties the publisher's lifetime to this scope.
            Adopt(_libraryStatePublisher);

            // Waits for the first state from the client over the dispatcher.
            await _localStateModule.StartSyncAndWaitForFirstStateAsync(_clientProcessWrapper.IpcDispatcher, InvalidationToken);

            await syncSessionInvariantsTask;
        }

        /// <summary>
        /// Returns the foreground instance id only when an account was passed in, that instance is
        /// in the map, it has an associated email, and the accounts module's scope for that email
        /// equals the passed-in account. For example, a foreground instance bound to another
        /// account logs a warning and returns null.
        /// </summary>
        private async Task<InstanceId> GetInstanceIdToStartWithAsync()
        {
            if (_existingAccountToStartWith == null)
            {
                return null;
            }
            var instancesModuleState = await _instancesModule.ObservableState.GetCurrentStateAsync(InvalidationToken);
            var instanceIdToStart = instancesModuleState.ForegroundInstanceId;
            if (instanceIdToStart == null ||
                !instancesModuleState.Instances.TryGetValue(instanceIdToStart, out var instanceState) ||
                instanceState.Associations?.Email is not {} instanceIdAccountEmail)
            {
                return null;
            }
            if (_accountsModule.GetAccountScope(instanceIdAccountEmail) != _existingAccountToStartWith)
            {
                _log.Warn(
                    $"Launching client for email {instanceIdAccountEmail:PII} not associated with ",
                    $"foreground instance ${instanceIdToStart}");
                return null;
            }
            return instanceIdToStart;
        }

        private async Task StartErrorStateListenerAsync()
        {
            // Every change whose state indicates an error navigates the client to the error page
            // carrying the state's value. Non-error states are ignored.
            await foreach (var (_, state) in _errorStateObservable.AllChangesAsync(InvalidationToken))
            {
                if (state.IndicatesError())
                {
                    SendClientNavigateRequest(
                        new ClientNavigateRequest { ErrorPage = new ClientNavigateRequest.Types.ErrorPage { ErrorCode = state.Value } });
                }
            }
        }

        private void SendClientNavigateRequest(ClientNavigateRequest request)
        {
            _clientProcessWrapper.IpcDispatcher.Request(IpcMethods.ClientNavigate, request, _ => { });
            // Every navigation sent through this method also gets a chance to log the
            // first-navigation metric.
            TryToLogFirstNavigation();
        }

        private void TryToLogFirstNavigation()
        {
            // A running stopwatch means no navigation has been logged yet. Stopping it makes the
            // metric one-time: the first navigation logs the total milliseconds since
            // construction, and later calls return here. StartAddAccountFlow sends its navigation
            // directly, so it does not stop the timer.
            if (!_clientStartupTimer.IsRunning)
                return;

            _clientStartupTimer.Stop();
            var elapsedTime = _clientStartupTimer.ElapsedMilliseconds;
            _recorderLogger.LogInstantEventWithMetric(BattlestarEventCode.GO_GUARDIAN_CLIENT_LOADED, elapsedTime);
        }

        private async Task StartSendingUserSettingsUpdatesAsync()
        {
            await foreach (var state in _userSettingsModule.ObservableSettingsState.AllChangesAsync(InvalidationToken))
            {
                // Forwards each settings state to the client; responses are ignored.
                _clientProcessWrapper.IpcDispatcher.Request(IpcMethods.BroadcastUserSettings, state, _ => { });
            }
        }

        /// <summary>
        /// Attached in InitializeClientAsync and detached on invalidation. The window handle is
        /// cast to ulong for the request.
        /// </summary>
        private void AllowForegroundWindow(object sender, AllowForegroundWindowArgs e)
        {
            _log.Info($"Allowing foreground window");
            _clientProcessWrapper.IpcDispatcher.Request(
                IpcMethods.AllowForegroundWindow,
                new AllowForegroundWindowRequest { WindowHandle = (ulong)e.WindowHandle},
                _ => { });
        }

        private void InitializeClientProcessState()
        {
            _log.Info($"Marking client as running.");
            // Passes along whether the launch was user-requested.
            _clientStateModule.Mutation.ToRunning(_isUserRequested);
        }

        private void SyncSessionInvariants(IAccountController accountController)
        {
            // Merges device and user onboarding flags, then reads back the merged invariants to
            // send. A null account counts as not previously onboarded.
            _recorderState.MergeSessionInvariants(
                new SessionInvariants
                {
                    UserClientSessionState = new UserClientSessionState
                    {
                        WasDevicePreviouslyOnboarded = !_metricsAttributionModule.GetClientStateDetails().IsFirstTimeOnboarding,
                        WasUserPreviouslyOnboarded = accountController?.IsOnboarded ?? false
                    }
                }
            );

            var sessionInvariants = _recorderState.GetSessionInvariants();
            // Nothing is sent when the merged invariants are null.
            if (sessionInvariants == null)
            {
                _log.Warn($"Session invariants not sent to the client");
                return;
            }

            _clientProcessWrapper.IpcDispatcher.Request(
                IpcMethods.SyncSessionInvariants,
                new SyncSessionInvariantsRequest
                {
                    SessionInvariants = sessionInvariants
                },
                _ => { });
        }

        private Scoped<IAccountController> StartAddAccountFlow()
        {
            // Set before the flow starts, so CleanupAccount can cancel it if no account controller
            // ever arrives.
            _isAddingAccount = true;
            // The out parameter gives the login page address, which the client is sent to as a
            // sign-in-opening-browser page.
            var addAccountFlowScopedController = _accountsModule.StartAddAccountFlowV2(out var loginPageUri);

            _clientProcessWrapper.IpcDispatcher.Request(
                IpcMethods.ClientNavigate,
                new ClientNavigateRequest
                {
                    SignInOpeningBrowser = new ClientNavigateRequest.Types.SignInOpeningBrowser
                    {
                        Url = loginPageUri.ToString()
                    }
                },
                _ => { });

            return addAccountFlowScopedController;
        }

        private Task RunClientWhileAccountActiveAsync(Scoped<IAuthenticatedAccountController> authenticatedAccountScope)
        {
            // Adopt ties the active-instance controller to this scope. The returned task completes
            // when that controller's scope is invalidated.
            return Adopt(
                    _activeInstanceClientControllerFactory.Create(
                        authenticatedAccountScope,
                        _clientProcessInvalidationHelper,
                        _clientProcessWrapper.IpcDispatcher,
                        _libraryStatePublisher))
                .Scope.WaitForInvalidationAsync();
        }

        /// <summary>
        /// With no account controller, a started add-account flow is cancelled when the instance
        /// state is unavailable or has at least one instance; with zero known instances it is left
        /// alone. With an account, re-auth is cancelled if it is unauthenticated. Onboarded
        /// accounts stay. A non-onboarded account is removed only when more than one account
        /// exists; for example, with two accounts the new non-onboarded one is removed with
        /// AccountRejectedByClient, but a sole account is kept.
        /// </summary>
        private void CleanupAccount()
        {
            if (_accountController == null)
            {
                if (_isAddingAccount)
                {
                    if (!_instancesModule.ObservableState.TryGetCurrentState(out var instancesState) || instancesState.Instances.Count != 0)
                    {
                        _log.Info($"Account invalidated before add account flow completed. Cancelling account addition.");
                        _accountsModule.CancelAddAccountFlow();
                    }
                }

                return;
            }

            if (!_accountController.IsAuthenticated)
            {
                _accountController.CancelReauthFlow();
            }
            if (_accountController.IsOnboarded)
            {
                return;
            }

            if (_accountsModule.AccountsState.TryGetCurrentState(out var accountsState) && accountsState.Accounts.Count > 1)
            {
                _accountController.Remove(SignOutReason.AccountRejectedByClient);
            }
            else
            {
                _log.Info($"Non-onboarded account preserved as only remaining account");
            }
        }

        private static readonly Logger _log = Logger.ForEnclosingType();

        /// <summary>
        /// Any of these missing blocks the start.
        /// </summary>
        private static readonly IReadOnlyList<string> _requiredClientFiles = new[]
        {
            "libEGL.dll",
            "libGLESv2.dll"
        };

        /// <summary>
        /// Any of these missing only produces warnings and the missing-files event.
        /// </summary>
        private static readonly IReadOnlyList<string> _checkedClientFiles = new[]
        {
            "vulkan-1.dll",
            "vk_swiftshader.dll",
            "vk_swiftshader_icd.json"
        };

        private readonly Scoped<IAccountController> _existingAccountToStartWith;
        private readonly IAccountsModule _accountsModule;
        private readonly IActiveInstanceClientControllerFactory _activeInstanceClientControllerFactory;
        private readonly Google.Hpe.Service.AppLibrary.IAppLibraryModule _appLibraryModule;
        private readonly IClientStateModule _clientStateModule;
        private readonly IClientAccountInitializer.IFactory _clientAccountInitializerFactory;
        private readonly IClientProcessInvalidationHelper _clientProcessInvalidationHelper;
        private readonly ClientProcessControllerIpcHandler.Factory _ipcHandlerFactory;
        private readonly IClientProcessWrapper.IFactory _clientProcessWrapperFactory;
        /// <summary>
        /// Shared by the launch metric and the first-navigation metric, and handed to the account
        /// initializer.
        /// </summary>
        private readonly Stopwatch _clientStartupTimer;
        private readonly IDialogService _dialogService;
        private readonly IStateObservable<ErrorCode> _errorStateObservable;
        private readonly Instances.IInstancesModule _instancesModule;
        private readonly IIoOperations _ioOperations;
        private readonly ILocalStateModule _localStateModule;
        private readonly IMetricsAttributionModule _metricsAttributionModule;
        private readonly IPhenotypeModule _phenotypeModule;
        private readonly Theme.API.IThemeModule _themeModule;
        private readonly IClientProcessController _previousClientProcessController;
        private readonly IRecorderModule _recorderModule;
        private readonly RuntimeSettings.IRuntimeSettingsModule _runtimeSettingsModule;
        private readonly UserSettings.IUserSettingsModule _userSettingsModule;
        private readonly IRecorderLogger _recorderLogger;
        private readonly IResolvable<IClient2ProcessWrapperFactory> _client2ProcessWrapperFactory;
        private readonly ILibraryStatePublisher.IFactory _libraryStatePublisherFactory;
        /// <summary>
        /// Null until a passed-in account is guarded or the add-account flow returns one.
        /// </summary>
        private IAccountController _accountController;
        private IAppLibraryController _appLibraryController;
        private readonly bool _isUserRequested;
        private IClientAccountInitializer _clientAccountInitializer;
        private IClientProcessWrapper _clientProcessWrapper;
        private ClientProcessControllerIpcHandler _ipcHandler;
        private IPhenotypeFlagsController _phenotypeFlagsController;
        /// <summary>
        /// Only ever set, in StartAddAccountFlow.
        /// </summary>
        private bool _isAddingAccount;
        /// <summary>
        /// True once the post-authentication callback has fired in the current OnActiveAsync pass.
        /// </summary>
        private bool _isPostAuthenticationNavigationRequestSent;
        private IRecorderState _recorderState;
        private ILibraryStatePublisher _libraryStatePublisher;
    }
}

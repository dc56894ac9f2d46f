/*
 * Connects one active instance to the client UI process over IPC: it receives the client's
 * requests, passes them on to the service modules, and pushes state back to the client.
 * OnActivatingAsync acquires guarded controllers in dependency order. It then finds or creates the
 * instance for the authenticated account and marks that instance active and in the foreground.
 * OnActive then subscribes to app-session stops, starts loops that stream access tokens and
 * notification settings to the client, and registers the request handlers. Each handler
 * acknowledges at once with an EmptyResponse and then does its work in the background; any results
 * go back to the client as separate IPC requests. Package operations go to the PC game library for
 * packages it lists ("pmi"), and to the app library controller otherwise.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.HardwareInfo;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Service.AppSession;
using Google.Hpe.Service.AppShortcuts;
using Google.Hpe.Service.EmulatorInstaller;
using Google.Hpe.Service.Instances;
using Google.Hpe.Service.Launch;
using Google.Hpe.Service.RuntimeSettings;
using Google.Hpe.Service.SystemCompatibility;
using Google.Hpe.Service.ToastNotifications;
using static Google.Hpe.Service.ToastNotifications.Toast.Types;
using Google.Hpe.Utils;
using Google.Hpe.Client.V1;
using Google.Hpe.Service.V1;
using Google.Play.Games.DIUtils;
using Google.Play.Games.Ipc;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.GoogleDesktopServices.Billing;
using Google.Play.Games.Service.Ipc;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Service.Resources;
using Google.Play.Games.Service.UI;
using Google.Play.Games.Service.Util;
using Google.Play.Games.Utils.AutoFactory;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;

namespace Google.Hpe.Service.Client
{
    /// <summary>
    /// Controller for the open google play games app.
    /// </summary>
    public partial class ActiveInstanceClientController : Scope
    {
        private static readonly Logger _log = Logger.ForEnclosingType();
        
        private readonly IAppLibraryModule _appLibraryModule;
        private readonly IAppSessionModule _appSessionModule;
        private readonly IAppShortcutsModule _appShortcutsModule;
        private readonly Scoped<IAuthenticatedAccountController> _authenticatedAccountScope;
        private readonly IClientProcessInvalidationHelper _clientProcessInvalidationHelper;
        private readonly IDialogService _dialogService;
        private readonly IDriveInfoModule _driveInfoModule;
        private readonly IEmulatorInstallerModule _emulatorInstallerModule;
        private readonly IExitService _exitService;
        private readonly IGdsBillingController _gdsBillingController;
        private readonly IInstancesModule _instancesModule;
        private readonly IIpcDispatcher<Datagram> _ipcDispatcher;
        private readonly IIpcRequestHandlerManager<Datagram> _ipcRequestHandlerManager;
        private readonly IPhenotypeModule _phenotypeModule;
        private readonly IRuntimeSettingsModule _runtimeSettingsModule;
        private readonly ISystemCompatibilityModule _systemCompatibilityModule;
        private readonly IWindowsNotificationSettingReader _windowsNotificationSettingReader;
        private readonly IToastNotificationStateModule _toastNotificationStateModule;
        private readonly ILocalStateModule _localStateModule;
        private readonly ILibraryStatePublisher _libraryStatePublisher;
        private readonly ISystemAppLauncher _systemAppLauncher;
        /// <summary>
        /// Guards _previousWindowsNotificationsSetting, so that sending the Windows notification
        /// setting to the client and recording what was sent happen as one step relative to the
        /// refresh handler's comparison.
        /// </summary>
        private readonly object _mutex = new object();

        /// <summary>
        /// The Windows app-notification setting that was last reported to the client (or seen at
        /// construction). The refresh handler compares against it to skip updates that would send
        /// an unchanged value.
        /// </summary>
        private AppNotificationSetting _previousWindowsNotificationsSetting;

        /// <summary>
        /// Set in OnActivatingAsync. It supplies the notification settings stream and receives
        /// notification setting changes from the client.
        /// </summary>
        private IToastNotificationStateController _toastNotificationStateController;

        // The currently resolved app library controller.
        private IAppLibraryController _appLibraryController;

        /// <summary>
        /// Set in OnActivatingAsync and used only by the create-shortcuts handler.
        /// </summary>
        private IAppShortcutsController _appShortcutsController;

        // The currently resolved authenticated account controller.
        private IAuthenticatedAccountController _authenticatedAccountController;

        // The currently resolved instance controller.
        private IInstanceController _instanceController;
        
        // The currently resolved enabled phenotype flags controller.
        private IPhenotypeFlagsController _phenotypeFlagsController;

        /// <summary>
        /// Set in OnActivatingAsync. It performs hypervisor enabling and the restart prompt for the
        /// configure-hypervisor flow.
        /// </summary>
        private ISystemCompatibilityController _systemCompatibilityController;

        /// <summary>
        /// The constructor is private, so instances are obtained through the factory named in the
        /// attribute. Parameters marked [Injected] are distinguished from the four plain parameters
        /// at the end.
        /// </summary>
        [AutoFactory(ReturnType = typeof(Scope), FactoryBaseType = typeof(IActiveInstanceClientControllerFactory))]
        private ActiveInstanceClientController(
            [Injected] IAppLibraryModule appLibraryModule,
            [Injected] IAppSessionModule appSessionModule,
            [Injected] IAppShortcutsModule appShortcutsModule,
            [Injected] IDialogService dialogService,
            [Injected] IDriveInfoModule driveInfoModule,
            [Injected] IEmulatorInstallerModule emulatorInstallerModule,
            [Injected] IExitService exitService,
            [Injected] IGdsBillingController gdsBillingController,
            [Injected] IInstancesModule instancesModule,
            [Injected] IPhenotypeModule phenotypeModule,
            [Injected] IRuntimeSettingsModule runtimeSettingsModule,
            [Injected] ISystemCompatibilityModule systemCompatibilityModule,
            [Injected] IWindowsNotificationSettingReader windowsNotificationSettingReader,
            [Injected] IToastNotificationStateModule toastNotificationStateModule,
            [Injected] ILocalStateModule localStateModule,
            [Injected] IResolvable<ISystemAppLauncher> systemAppLauncher,
            Scoped<IAuthenticatedAccountController> authenticatedAccountScope,
            IClientProcessInvalidationHelper clientProcessInvalidationHelper,
            IIpcDispatcher<Datagram> ipcDispatcher,
            ILibraryStatePublisher libraryStatePublisher)
        {
            // Every dependency passes through Require.NotNull, so later code can dereference these
            // fields without null checks.
            _appLibraryModule = Require.NotNull(appLibraryModule);
            _appSessionModule = Require.NotNull(appSessionModule);
            _appShortcutsModule = Require.NotNull(appShortcutsModule);
            _authenticatedAccountScope = Require.NotNull(authenticatedAccountScope);
            _clientProcessInvalidationHelper = Require.NotNull(clientProcessInvalidationHelper);
            _dialogService = Require.NotNull(dialogService);
            _driveInfoModule = Require.NotNull(driveInfoModule);
            _emulatorInstallerModule = Require.NotNull(emulatorInstallerModule);
            _exitService = Require.NotNull(exitService);
            _gdsBillingController = Require.NotNull(gdsBillingController);
            _instancesModule = Require.NotNull(instancesModule);
            _ipcDispatcher = Require.NotNull(ipcDispatcher);
            _phenotypeModule = Require.NotNull(phenotypeModule);
            _runtimeSettingsModule = Require.NotNull(runtimeSettingsModule);
            _systemCompatibilityModule = Require.NotNull(systemCompatibilityModule);
            _windowsNotificationSettingReader = Require.NotNull(windowsNotificationSettingReader);
            _toastNotificationStateModule = Require.NotNull(toastNotificationStateModule);
            _localStateModule = Require.NotNull(localStateModule);
            _libraryStatePublisher = Require.NotNull(libraryStatePublisher);
            // The launcher is resolved once here, not per request, and is wrapped by Host before
            // being stored.
            _systemAppLauncher = Host<ISystemAppLauncher>(Require.NotNull(systemAppLauncher).Resolve());

            // Built over the same dispatcher that is used for outgoing requests. Handlers are
            // registered in OnActive and the manager is disposed in OnInvalidated, so handlers
            // exist only while this scope is active.
            _ipcRequestHandlerManager = new IpcRequestHandlerManager<Datagram>(_ipcDispatcher);

            // Takes a baseline at construction. A refresh request that arrives before any settings
            // update then sends nothing unless the Windows setting has changed since this point.
            _previousWindowsNotificationsSetting = windowsNotificationSettingReader.AppNotificationSetting;
        }

        /// <summary>
        /// Order matters here. The first batch has no dependencies on other controllers. The second
        /// batch yields the account and instances controllers, which the instance lookup needs. The
        /// app library and instance scopes are guarded last, once the instance scope is known.
        /// Every field assigned here must be set before OnActive starts handlers that read them.
        /// </summary>
        protected override async Task OnActivatingAsync()
        {
            (_phenotypeFlagsController, _systemCompatibilityController, _toastNotificationStateController) =
                await AddGuardiansAsync(_phenotypeModule.FlagsController,
                    _systemCompatibilityModule.GetController(),
                    _toastNotificationStateModule.Controller);

            (_appShortcutsController, _authenticatedAccountController, var instancesController) =
                await AddGuardiansAsync(_appShortcutsModule.GetController(),
                    _authenticatedAccountScope,
                    _instancesModule.Controller);

            // Wait for the current instances module state, then pick the valid instance of the account or add one.
            async Task<Scoped<IInstanceController>> GetOrAddInstanceScopeAsync(IAccountController account)
            {
                // Awaits the current instances state with InvalidationToken, so invalidation of
                // this scope during activation cancels the wait.
                var instancesState = await _instancesModule.ObservableState.GetCurrentStateAsync(InvalidationToken);
                // Selects the first instance whose associated email matches the account and whose
                // scope is still valid; if none qualifies, adds a new instance. For example, with
                // two matching instances where the first scope is invalid and the second is valid,
                // the second is used; with no matching instance at all, AddInstance creates one.
                return instancesState.Instances.Values
                           .Where(instance => instance.Associations.Email == account.Email)
                           .Select(instance => instancesController.GetInstanceScope(instance.InstanceId))
                           .FirstOrDefault(instanceScope => instanceScope.IsValid)
                       ?? instancesController.AddInstance(account);
            }

            // The app library scope is taken before the instance lookup but guarded together with
            // the instance scope in the next step.
            var appLibraryControllerScope = _appLibraryModule.Controller;
            var instanceControllerScope = await GetOrAddInstanceScopeAsync(_authenticatedAccountController);
            
            (_appLibraryController, _instanceController) =
                await AddGuardiansAsync(appLibraryControllerScope,
                    instanceControllerScope);

            // Records the chosen instance id as active in local state. The library state publisher
            // gets the same id next, so both agree on the active instance.
            _localStateModule.SetActiveInstance(_instanceController.InstanceId);

            _libraryStatePublisher.SetActiveInstance(_instanceController.InstanceId);

            // Brought to the foreground only after the instance id has been recorded in both
            // places.
            _instanceController.SetAsForeground();
        }

        /// <summary>
        /// Both loops started here are not awaited. They run until InvalidationToken is cancelled,
        /// and each one forwards every change it sees to the client.
        /// </summary>
        protected override void OnActive()
        {
            // The matching unsubscribe is in OnInvalidated. Without it, stopped sessions would
            // keep reaching this controller after invalidation.
            _appSessionModule.AppSessionStopped += OnAppSessionStopped;
            KeepAccessTokenUpdatedAsync();
            KeepNotificationSettingsUpdatedAsync();
            RegisterRequestHandlers();
        }

        protected override void OnInvalidated()
        {
            // Undoes the two registrations made in OnActive. The streaming loops stop on their own
            // through InvalidationToken.
            _appSessionModule.AppSessionStopped -= OnAppSessionStopped;
            _ipcRequestHandlerManager.Dispose();
        }

        /// <summary>
        /// Builds the survey request from the last known app state. ShouldOpenPostGameSurvey has
        /// already checked that this state is non-null.
        /// </summary>
        private void OnAppSessionStopped(object sender, AppSessionStoppedArgs args)
        {
            if (ShouldOpenPostGameSurvey(args))
            {
                OpenPostGameSurvey(new OpenPostGameSurveyRequest
                {
                    PackageName = args.LastKnownPcsAppState.PackageName,
                    SessionDurationSeconds = args.SessionDurationSeconds,
                    PackageArchitecture = (int)args.LastKnownPcsAppState.GetAndroidAbi(),
                });
            }
        }

        /// <summary>
        /// The checks run in order and the first failing one returns false: feature flag, missing
        /// app state, system app, other sessions still active, then stop result. For example, a
        /// non-system app with zero active sessions whose result is ExitedEarly yields true; the
        /// same app with one active session yields false.
        /// </summary>
        private bool ShouldOpenPostGameSurvey(AppSessionStoppedArgs args)
        {
            if (!_phenotypeFlagsController.Flags.FeedbackFeature.EnableClientPostGameSurvey)
            {
                return false;
            }

            // Must come before the checks below, which dereference LastKnownPcsAppState, as does
            // the request built in OnAppSessionStopped.
            if (args.LastKnownPcsAppState == null)
            {
                _log.Info($"Skipping post-game survey due to the app state never existing in PCS. This is usually",
                    $" due to the app never starting.");
                return false;
            }

            if (args.LastKnownPcsAppState.IsSystemApp)
            {
                _log.Info($"Skipping post-game survey due to {args.LastKnownPcsAppState.PackageName} being a",
                    $" system app");
                return false;
            }

            // Any remaining active session suppresses the survey. Only the stop that leaves zero
            // sessions can open it.
            if (args.NumActiveSessions > 0)
            {
                _log.Info($"Skipping post-game survey due to active session");
                return false;
            }

            // Only Ok and ExitedEarly fall through to true. Every other result, including unlisted
            // ones, is logged and rejected.
            switch (args.Result)
            {
                case AppSessionState.Types.Stopped.Types.Result.Ok:
                case AppSessionState.Types.Stopped.Types.Result.ExitedEarly:
                    break;
                default:
                    _log.Info($"Skipping post-game survey due to {args.Result} stopped result");
                    return false;
            }

            return true;
        }

        private void OpenPostGameSurvey(OpenPostGameSurveyRequest request)
        {
            _log.Info($"Opening post game survey for {request.PackageName}");
            // The response callback does nothing, so the outcome of opening the survey is not
            // observed here.
            _ipcDispatcher.Request(IpcMethods.OpenPostGameSurvey, request, _ => { });
        }

        /// <summary>
        /// Iterates every access token change until this scope is invalidated. Each non-empty token
        /// is sent to the client as a user state update with onboarding not required; null or empty
        /// tokens are skipped.
        /// </summary>
        private async Task KeepAccessTokenUpdatedAsync()
        {
            var accessTokenEnumerable =
                _authenticatedAccountController
                .ObservableAccessToken.AllChangesAsync(InvalidationToken);

            await foreach (var accessToken in accessTokenEnumerable)
            {
                if (!string.IsNullOrEmpty(accessToken))
                {
                    _ipcDispatcher.Request(
                        IpcMethods.UpdateUserState,
                        new UserStateUpdate { AccessToken = accessToken, OnboardingRequired = false },
                        _ => { });
                }
            }
        }

        /// <summary>
        /// Projects the toast state down to its notification settings part and forwards each change
        /// to the client. The loop ends when InvalidationToken is cancelled.
        /// </summary>
        private async Task KeepNotificationSettingsUpdatedAsync()
        {
            await foreach (var notificationSettingsState in _toastNotificationStateController.ObservableState
                               .AllChangesOfAsync(
                                   state => state.NotificationSettingsState,
                                   InvalidationToken,
                                   changeDetector: null))
            {
                UpdateNotificationSettingsState(notificationSettingsState);
            }
        }

        /// <summary>
        /// Sends the converted settings together with whether the Windows app-notification setting
        /// is currently Enabled. It then records that Windows setting as the last one reported.
        /// Both steps happen under _mutex.
        /// </summary>
        private void UpdateNotificationSettingsState(UserNotificationSettingsState notificationSettingsState)
        {
            _log.Info($"Sending UpdateNotificationSettingsStateRequest");

            using (Lock.On(_mutex))
            {
                _ipcDispatcher.Request(IpcMethods.UpdateNotificationSettings,
                    new UpdateNotificationSettingsRequest
                    {
                        NotificationSettingsState =
                            ConvertNotificationSettingStateToIpcProto(notificationSettingsState),
                        IsWindowsNotificationSettingEnabled = _windowsNotificationSettingReader.AppNotificationSetting ==
                                                              AppNotificationSetting.Enabled
                    },
                    _ => { });

                // This stored value is what the refresh handler compares against, so repeated
                // refreshes with no change send nothing.
                _previousWindowsNotificationsSetting = _windowsNotificationSettingReader.AppNotificationSetting;
            }
        }

        /// <summary>
        /// Copies each service setting's category and state into the IPC type, one to one and in
        /// order. An empty settings list produces a state with no entries.
        /// </summary>
        private static NotificationSettingsState ConvertNotificationSettingStateToIpcProto(
            UserNotificationSettingsState serviceNotificationSettingsState)
        {
            return new NotificationSettingsState
            {
                NotificationSetting =
                {
                    serviceNotificationSettingsState.NotificationSettings.Select(
                        serviceSetting => new NotificationSetting
                        {
                            Category = serviceSetting.Category,
                            SettingState = serviceSetting.SettingState
                        }).ToList()
                }
            };
        }

        /// <summary>
        /// Each IPC method is bound to one handler, and all of them reply with EmptyResponse.
        /// Results, where there are any, reach the client later through separate outgoing requests
        /// such as UpdateInstallLocationInfo and ProcessPurchaseCompletion.
        /// </summary>
        private void RegisterRequestHandlers()
        {
            _ipcRequestHandlerManager
                .RegisterRequestHandler<LaunchGameRequest, EmptyResponse>(IpcMethods.LaunchGame,
                    HandleLaunchGameRequest)
                .RegisterRequestHandler<InstallGameRequest, EmptyResponse>(IpcMethods.InstallGame,
                    HandleInstallGameRequest)
                .RegisterRequestHandler<CancelInstallRequest, EmptyResponse>(IpcMethods.CancelInstall,
                    HandleCancelInstallRequest)
                .RegisterRequestHandler<UpdateGameRequest, EmptyResponse>(IpcMethods.UpdateGame,
                    HandleUpdateGameRequest)
                .RegisterRequestHandler<UninstallGameRequest, EmptyResponse>(IpcMethods.UninstallGame,
                    HandleUninstallGameRequest)
                .RegisterRequestHandler<FstLoginRequest, EmptyResponse>(IpcMethods.FstLogin,
                    HandleFstLoginRequest)
                .RegisterRequestHandler<LaunchAdvancedSettingsRequest, EmptyResponse>(IpcMethods.LaunchAdvancedSettings,
                    HandleLaunchAdvancedSettingsRequest)
                .RegisterRequestHandler<ResetAdIdRequest, EmptyResponse>(IpcMethods.ResetAdId,
                    HandleResetAdIdRequest)
                .RegisterRequestHandler<ResetPurchaseAuthSettingsRequest, EmptyResponse>(IpcMethods.ResetPurchaseAuthSettings,
                    HandleResetPurchaseAuthSettingsRequest)
                .RegisterRequestHandler<ConfigureHypervisorRequest, EmptyResponse>(IpcMethods.ConfigureHypervisor,
                    HandleConfigureHypervisorRequest)
                .RegisterRequestHandler<LaunchSettingsRequest, EmptyResponse>(IpcMethods.LaunchSettings,
                    HandleLaunchSettingsRequest)
                .RegisterRequestHandler<CreateShortcutsRequest, EmptyResponse>(IpcMethods.CreateShortcuts,
                    HandleCreateShortcutsRequest)
                .RegisterRequestHandler<SetContinuationDeepLinkRequest, EmptyResponse>(
                    IpcMethods.SetContinuationDeepLink,
                    HandleSetContinuationDeepLinkRequest)
                .RegisterRequestHandler<ChangeNotificationSettingsRequest, EmptyResponse>(
                    IpcMethods.ChangeNotificationSettings,
                    HandleChangeNotificationSettingsRequest)
                .RegisterRequestHandler<SwitchInstanceRequest, EmptyResponse>(
                    IpcMethods.SwitchInstance,
                    HandleSwitchInstanceRequest)
                .RegisterRequestHandler<RefreshWindowsNotificationSettingRequest, EmptyResponse>(
                    IpcMethods.RefreshWindowsNotificationSetting,
                    HandleRefreshWindowsNotificationSettingRequest)
                .RegisterRequestHandler<UpdateProfileInfoRequest, EmptyResponse>(
                    IpcMethods.UpdateProfileInfoRequest,
                    HandleUpdateProfileInfo)
                .RegisterRequestHandler<PreparePurchaseRequest, EmptyResponse>(
                    IpcMethods.PreparePurchase,
                    HandlePreparePurchase)
                .RegisterRequestHandler<LaunchPurchaseRequest, EmptyResponse>(
                    IpcMethods.LaunchPurchase,
                    HandleLaunchPurchase)
                .RegisterRequestHandler<GetInstallLocationInfoRequest, EmptyResponse>(
                    IpcMethods.GetInstallLocationInfo,
                    HandleGetInstallLocationInfo)
                .RegisterRequestHandler<StartEmulatorInstallRequest, EmptyResponse>(
                    IpcMethods.StartEmulatorInstall,
                    HandleStartEmulatorInstallRequest);
        }

        /// <summary>
        /// Acknowledges first and then hands the request to the emulator installer, passing along
        /// whether the user asked for a relaunch.
        /// </summary>
        private void HandleStartEmulatorInstallRequest(StartEmulatorInstallRequest request,
            Responder<EmptyResponse, Datagram> responder)
        {
            _log.Info("Received emulator install request.");
            responder.Respond(new EmptyResponse());
            _emulatorInstallerModule.HandleUserInstallRequest(request.UserRequestingRelaunch);
        }

        /// <summary>
        /// The client is acknowledged before the launch starts. LaunchGameAsync is not awaited and
        /// logs its own outcome and errors.
        /// </summary>
        private void HandleLaunchGameRequest(LaunchGameRequest request, Responder<EmptyResponse, Datagram> responder)
        {
            _log.Info($"Received request to launch {request.PackageName}");
            responder.Respond(new EmptyResponse());
            LaunchGameAsync(request);
        }

        /// <summary>
        /// Defaults the launch source and stamps the active instance's library id. It then launches
        /// through the PC game library for pmi packages, or through the app library controller
        /// otherwise. Success is only logged; nothing is sent back to the client from here.
        /// </summary>
        private async Task LaunchGameAsync(LaunchGameRequest request)
        {
            // An unspecified source is replaced, so downstream code always receives a concrete
            // launch source.
            if (request.LaunchSource == LaunchGameSource.LaunchSourceUnspecified)
            {
                request.LaunchSource = LaunchGameSource.ClientPreferredProvidedByCaller;
            }
            // Overwrites any library id sent by the client with the active instance's, so the
            // launch targets this instance.
            request.AndroidAppLibraryId = _instanceController.AppLibraryId.AsExplicitString();
            try
            {
                bool result;
                // Requires the library scope to be active, then the per-package game controller
                // scope. Only LaunchGameResult.Success counts as true; any other result is logged
                // as a failed launch.
                if (await IsPmiPackageAsync(request.PackageName))
                {
                    result = await WhenActive(_instanceController.PcGameLibraryScope)
                        .AsyncReturn(async (IPcGameLibraryController lc, CancellationToken _) =>
                            await WhenActive(lc.GetPcGameControllerScope(request.PackageName))
                                .AsyncReturn((gc, _) => gc.LaunchGameAsync(request))) == LaunchGameResult.Success;
                }
                else
                {
                    result = await _appLibraryController.LaunchAsync(request);
                }

                if (result)
                {
                    _log.Info($"{request.PackageName} game launch completed successfully.");
                }
                else
                {
                    _log.Warn($"{request.PackageName} game launch failed.");
                }
            }
            catch (Exception e)
            {
                // Exceptions from either path are logged and not rethrown, because nothing awaits
                // this task.
                _log.Error($"Could not launch {request.PackageName} due to error: {e}");
            }
        }

        /// <summary>
        /// Acknowledges immediately; the install itself runs without being awaited.
        /// </summary>
        private void HandleInstallGameRequest(InstallGameRequest request, Responder<EmptyResponse, Datagram> responder)
        {
            _log.Info($"Received request to install {request.PackageName}");
            responder.Respond(new EmptyResponse());
            InstallGameAsync(request);
        }

        /// <summary>
        /// The route is chosen by the request's PackageType field, unlike launch, cancel, update
        /// and uninstall, which look the package up with IsPmiPackageAsync.
        /// </summary>
        private async Task InstallGameAsync(InstallGameRequest request)
        {
            request.AndroidAppLibraryId = _instanceController.AppLibraryId.AsExplicitString();
            bool installAppResult;
            if (request.PackageType == InstallGameRequest.Types.PackageType.Pmi)
            {
                try
                {
                    // InstallGame returns a scope, and the code awaits that scope's activation.
                    // True therefore means the install was started, matching the "started to
                    // install" log, not that it finished.
                    await (await WhenActive(_instanceController.PcGameLibraryScope)
                        .BlockingReturn(c => c.InstallGame(request))).WaitForActivationAsync();
                    installAppResult = true;
                }
                catch (Exception e)
                {
                    _log.Error($"Exception processing PcGameController install request: {e:full}");
                    installAppResult = false;
                }
            }
            else
            {
                try
                {
                    // The app library path reports its own boolean result. A thrown exception is
                    // mapped to false below.
                    installAppResult = await _appLibraryController.InstallAsync(request);
                }
                catch (Exception e)
                {
                    _log.Error($"Exception processing IAppLibraryController install request: {e}");
                    installAppResult = false;
                }
            }

            if (installAppResult)
            {
                _log.Info($"{request.PackageName} started to install");
            }
            else
            {
                _log.Error($"{request.PackageName} could not be installed");
            }
        }

        private void HandleCancelInstallRequest(CancelInstallRequest request,
            Responder<EmptyResponse, Datagram> responder)
        {
            _log.Info($"Received request to cancel install for {request.PackageName}");
            responder.Respond(new EmptyResponse());
            CancelInstallAsync(request);
        }

        /// <summary>
        /// Routes the cancel by pmi lookup. The pmi path returns early, so the app library cancel
        /// runs only for packages not listed in the PC game library.
        /// </summary>
        private async Task CancelInstallAsync(CancelInstallRequest request)
        {
            request.AndroidAppLibraryId = _instanceController.AppLibraryId.AsExplicitString();
            try
            {
                if (await IsPmiPackageAsync(request.PackageName))
                {
                    await WhenActive(_instanceController.PcGameLibraryScope)
                        .AsyncCall((c, _) => c.CancelInstallAsync(request));
                    return;
                }

                await _appLibraryController.CancelInstallAsync(request);
            }
            catch (Exception e)
            {
                _log.Error($"{request.PackageName} install could not be cancelled due to error: {e}");
            }
        }

        /// <summary>
        /// Acknowledges immediately; the update runs without being awaited.
        /// </summary>
        private void HandleUpdateGameRequest(UpdateGameRequest request, Responder<EmptyResponse, Datagram> responder)
        {
            _log.Info($"Received request to update {request.PackageName}");
            responder.Respond(new EmptyResponse());
            UpdateGameAsync(request);
        }

        /// <summary>
        /// The pmi path calls UpdateGameAsync on the per-package game controller, which takes no
        /// request. The app library path receives the full request with the stamped library id.
        /// </summary>
        private async Task UpdateGameAsync(UpdateGameRequest request)
        {
            request.AndroidAppLibraryId = _instanceController.AppLibraryId.AsExplicitString();
            try
            {
                bool updateGameResult;
                if (await IsPmiPackageAsync(request.PackageName))
                {
                    updateGameResult = await WhenActive(_instanceController.PcGameLibraryScope)
                        .AsyncReturn(async (IPcGameLibraryController lc, CancellationToken _) =>
                            await WhenActive(lc.GetPcGameControllerScope(request.PackageName))
                                .AsyncReturn((gc, _) =>
                                    gc.UpdateGameAsync()));
                }
                else
                {
                    updateGameResult = await _appLibraryController.UpdateGameAsync(request);
                }

                if (updateGameResult)
                {
                    _log.Info($"{request.PackageName} game update completed successfully.");
                }
                else
                {
                    _log.Warn($"{request.PackageName} game update failed.");
                }
            }
            catch (Exception e)
            {
                _log.Error($"{request.PackageName} could not be updated due to error: {e}");
            }
        }

        /// <summary>
        /// Acknowledges immediately; the uninstall runs without being awaited.
        /// </summary>
        private void HandleUninstallGameRequest(UninstallGameRequest request,
            Responder<EmptyResponse, Datagram> responder)
        {
            _log.Info($"Received request to uninstall {request.PackageName}");
            responder.Respond(new EmptyResponse());
            UninstallGameAsync(request);
        }

        /// <summary>
        /// For pmi packages, if the game controller scope is invalidated with
        /// PcGameUninstalledReason, the uninstall counts as success. Any other exception reaches
        /// the outer catch and is logged.
        /// </summary>
        private async Task UninstallGameAsync(UninstallGameRequest request)
        {
            request.AndroidAppLibraryId = _instanceController.AppLibraryId.AsExplicitString();
            try
            {
                bool uninstallGameResult;
                if (await IsPmiPackageAsync(request.PackageName))
                {
                    try
                    {
                        uninstallGameResult = await WhenActive(_instanceController.PcGameLibraryScope)
                            .AsyncReturn(async (IPcGameLibraryController lc, CancellationToken _) =>
                                await WhenActive(lc.GetPcGameControllerScope(request.PackageName))
                                    .AsyncReturn((gc, _) => gc.UninstallGameAsync()));
                    }
                    catch (ScopeInvalidatedException e) when (e.FindInvalidationReason()
                                                                  is PcGameUninstalledReason)
                    {
                        uninstallGameResult = true;
                    }
                }
                else
                {
                    // Non-pmi uninstalls go through a per-app controller. It is selected by
                    // package name, by whether the platform is Web, and by the active instance's
                    // library id.
                    uninstallGameResult =
                        await WhenActive(_appLibraryController.GetAppController(
                            request.PackageName, request.Platform == Platform.Web,
                            _instanceController.AppLibraryId))
                            .AsyncReturn((singleLibraryAppController, _) =>
                                singleLibraryAppController.UninstallAsync(request));
                }

                if (uninstallGameResult)
                {
                    _log.Info($"{request.PackageName} game uninstall completed successfully.");
                }
                else
                {
                    _log.Warn($"{request.PackageName} game uninstall failed.");
                }
            }
            catch (Exception e)
            {
                _log.Error($"{request.PackageName} could not be uninstalled due to error: {e}");
            }
        }

        /// <summary>
        /// Adding an account is left entirely to the invalidation helper after acknowledging.
        /// </summary>
        private void HandleFstLoginRequest(FstLoginRequest request, Responder<EmptyResponse, Datagram> responder)
        {
            _log.Info("Received request to add a new account");
            responder.Respond(new EmptyResponse());
            _clientProcessInvalidationHelper.AddAccount();
        }

        /// <summary>
        /// Opens the Android settings package maximized, keeping an existing window if one is
        /// running. The launch is not awaited and its result is ignored.
        /// </summary>
        private void HandleLaunchAdvancedSettingsRequest(LaunchAdvancedSettingsRequest request,
            Responder<EmptyResponse, Datagram> responder)
        {
            _log.Info($"Received request to launch advanced settings");
            responder.Respond(new EmptyResponse());

            _systemAppLauncher.LaunchSystemAppAsync(new LaunchGameRequest
            {
                PackageName = "com.android.settings",
                PreserveIfAlreadyRunning = true,
                Title = StringResources.AdvancedSettingsAppTitle,
                LaunchSource = LaunchGameSource.ClientPreferredAdvancedSettings,
                VmWindowMode = WindowState.Types.Mode.Maximized,
            }, _authenticatedAccountController);
        }

        /// <summary>
        /// Forces a maximized window and launches through the app library controller. The launch
        /// result is not examined.
        /// </summary>
        private async Task LaunchBuiltInAppOrShowErrorAsync(LaunchGameRequest request)
        {
            request.VmWindowMode = WindowState.Types.Mode.Maximized;
            await _appLibraryController.LaunchAsync(request);
        }

        /// <summary>
        /// Acknowledges immediately; the reset runs without being awaited.
        /// </summary>
        private void HandleResetAdIdRequest(ResetAdIdRequest request, Responder<EmptyResponse, Datagram> responder)
        {
            _log.Info("Received request to reset ad ID");
            responder.Respond(new EmptyResponse());
            ResetAdIdAsync(request);
        }

        /// <summary>
        /// Waits for the instance's Android user to be ready before resetting. Errors, including
        /// from the wait, are logged.
        /// </summary>
        private async Task ResetAdIdAsync(ResetAdIdRequest request)
        {
            try
            {
                await WhenActive(_instanceController.AndroidUserController.WhenAndroidUserReady())
                    .AsyncCall((androidUserController, _) => androidUserController.ResetAdIdAsync(request));
            }
            catch (Exception e)
            {
                _log.Error($"Could not reset ad ID due to error: {e}");
            }
        }

        private void HandleResetPurchaseAuthSettingsRequest(ResetPurchaseAuthSettingsRequest request,
            Responder<EmptyResponse, Datagram> responder)
        {
            _log.Info("Received request to reset purchase auth settings");
            responder.Respond(new EmptyResponse());
            ResetPurchaseAuthSettingsAsync(request);
        }

        /// <summary>
        /// Unlike the ad ID reset, this calls the Android user controller directly, without waiting
        /// for the user to be ready.
        /// </summary>
        private async Task ResetPurchaseAuthSettingsAsync(ResetPurchaseAuthSettingsRequest request)
        {
            try
            {
                await _instanceController.AndroidUserController.ResetPurchaseAuthSettingsAsync(request);
            }
            catch (Exception e)
            {
                _log.Error($"Could not reset purchase auth settings due to error: {e}");
            }
        }

        private void HandleConfigureHypervisorRequest(ConfigureHypervisorRequest request,
            Responder<EmptyResponse, Datagram> responder)
        {
            _log.Info($"Received request to configure hypervisor");
            responder.Respond(new EmptyResponse());
            ConfigureHypervisorAsync(request);
        }

        /// <summary>
        /// Checks for a needed restart both before and after enabling. If neither check triggers,
        /// configuration is finished and the stored continuation deep link is cleared. For example,
        /// a state that already requires a restart returns at the first check without enabling. A
        /// state that requests enabling is replaced by EnableHypervisorAsync's result, and that
        /// result is checked again.
        /// </summary>
        private async Task ConfigureHypervisorAsync(ConfigureHypervisorRequest request)
        {
            try
            {
                var systemCompatibilityResult = _systemCompatibilityModule.ObservableSystemCompatibilityState
                    .GetCurrentState();
                if (CheckAndRestartIfNeeded(request, systemCompatibilityResult))
                {
                    return;
                }

                // Enabling is attempted only when the current state asks for it, either normally
                // or with WHPX forced.
                if (systemCompatibilityResult.RequestsEnableHypervisor() ||
                    systemCompatibilityResult.RequestsForceEnableWhpx())
                {
                    _log.Info($"Trying to enable hypervisor.");
                    systemCompatibilityResult =
                        await _systemCompatibilityController.EnableHypervisorAsync(systemCompatibilityResult);
                }

                if (CheckAndRestartIfNeeded(request, systemCompatibilityResult))
                {
                    return;
                }

                _log.Info($"Hypervisor was configured. Restart is not needed.");
                // Clearing happens only on the no-restart path. On the restart paths the link is
                // kept for use after the restart.
                ClearContinuationDeepLink();
            }
            catch (Exception e)
            {
                _log.Error($"Configuring hypervisor failed due to error: {e}");
            }
        }

        /// <summary>
        /// Returns false when the result neither requires nor requests a restart. Otherwise it
        /// saves the details page to show at next startup, logs the continuation deep link if it
        /// parses, and starts the restart prompt. It returns true so the caller stops.
        /// </summary>
        private bool CheckAndRestartIfNeeded(ConfigureHypervisorRequest request,
            SystemCompatibilityResult result)
        {
            if (!result.RequiresRestart() && !result.RequestsRestart())
            {
                return false;
            }

            _log.Info($"Hypervisor was configured. Restart is needed.");
            // Stored in runtime settings so the client can open this details page when it starts
            // up again after the restart.
            _runtimeSettingsModule.ClientStartupDetailsPagePackageName = request.DetailsPagePackageName;

            // A link that does not parse is only logged. The restart prompt below still runs.
            var parsedDeepLink = DeepLinkUtil.ParseDeepLinkFromUrl(_runtimeSettingsModule.ContinuationDeepLink);
            if (parsedDeepLink == null)
            {
                _log.Error($"Invalid deep link: {_runtimeSettingsModule.ContinuationDeepLink}");
            }
            else
            {
                LogDeepLinkEvent(
                    BattlestarEventCode.MobilePlayGamesInstinstantEvent_GameContinuationConfigureHypervisorEvent,
                    parsedDeepLink.PackageName,
                    _runtimeSettingsModule.ContinuationDeepLink,
                    parsedDeepLink.Referrer,
                    parsedDeepLink.DocumentReferrer,
                    parsedDeepLink.SourcePath,
                    parsedDeepLink.InstallationIntentContained,
                    parsedDeepLink.ForHypervisorContinuation);
                _log.Info($"Continuation deep link ready for hypervisor configuration restart:",
                    $"{_runtimeSettingsModule.ContinuationDeepLink}");
            }

            // Not awaited. If the restart goes ahead, the callback exits the app with the
            // RestartHypervisorNeeded type and the reason supplied by the controller.
            _systemCompatibilityController.AskAndTryRestartAsync(result,
                reason => { _exitService.ExitApp(IExitService.ExitType.RestartHypervisorNeeded, reason); });

            return true;
        }

        private void ClearContinuationDeepLink()
        {
            _runtimeSettingsModule.ContinuationDeepLink = "";
        }

        /// <summary>
        /// Packs the package name and deep link fields into one RecordDetails and logs it as an
        /// instant event on the active instance's recorder.
        /// </summary>
        private void LogDeepLinkEvent(BattlestarEventCode eventCode,
            string packageName,
            string url,
            string referrer,
            string documentReferrer,
            string sourcePath,
            bool installIntentContained,
            bool forHypervisorContinuation)
        {
            _instanceController.RecorderLogger.LogInstantEvent(eventCode,
                new RecordDetails
                {
                    PackageDetails = new PackageDetails
                    {
                        PackageName = packageName
                    },
                    DeepLinkDetails = new DeepLinkDetails
                    {
                        Url = url,
                        Referrer = referrer,
                        DocumentReferrer = documentReferrer,
                        SourcePath = sourcePath,
                        InstallIntentContained = installIntentContained,
                        ForHypervisorContinuation = forHypervisorContinuation
                    }
                });
        }

        /// <summary>
        /// Maps the requested setting to an Android action, package, page title and optional intent
        /// extra, then launches it maximized. For example, MicrophonePrivacy uses
        /// MANAGE_PERMISSION_APPS in the permission controller, with PERMISSION_NAME set to the
        /// microphone group.
        /// </summary>
        private void HandleLaunchSettingsRequest(LaunchSettingsRequest request,
            Responder<EmptyResponse, Datagram> responder)
        {
            _log.Info($"Received request to launch an Android setting.");
            responder.Respond(new EmptyResponse());
            // Permissions and AdPrivacy do not assign the extra, so they keep these initial
            // values.
            string actionName, packageName, title, extraName = "", extraValue = "";
            switch (request.Setting)
            {
                // An unrecognised setting returns without launching anything. The client has
                // already received its response.
                default:
                    return;
                case LaunchSettingsRequest.Types.Setting.Permissions:
                    actionName = "android.intent.action.MANAGE_PERMISSIONS";
                    packageName = "com.android.permissioncontroller";
                    title = StringResources.PermissionSettingsPageTitle;
                    break;
                case LaunchSettingsRequest.Types.Setting.MicrophonePrivacy:
                    actionName = "android.intent.action.MANAGE_PERMISSION_APPS";
                    packageName = "com.android.permissioncontroller";
                    title = StringResources.MicrophonePermissionSettingsPageTitle;
                    extraName = "android.intent.extra.PERMISSION_NAME";
                    extraValue = "android.permission-group.MICROPHONE";
                    break;
                case LaunchSettingsRequest.Types.Setting.AdPrivacy:
                    actionName = "com.google.android.gms.settings.ADS_PRIVACY";
                    packageName = "com.google.android.gms";
                    title = StringResources.AdSettingsPageTitle;
                    break;
                case LaunchSettingsRequest.Types.Setting.Notifications:
                    actionName = "android.settings.ALL_APPS_NOTIFICATION_SETTINGS";
                    packageName = "com.android.settings";
                    title = StringResources.GameNotificationSettingsPageTitle;
                    extraName = "android.intent.extra.PERMISSION_NAME";
                    extraValue = "android.permission-group.NOTIFICATIONS";
                    break;
            }

            // Targets the active instance's library and marks the launch as a placeholder setting
            // page, reusing an existing window if present.
            var launchGameRequest = new LaunchGameRequest
            {
                PackageName = packageName,
                PreserveIfAlreadyRunning = true,
                Action = actionName,
                Title = title,
                LaunchSource = LaunchGameSource.ClientPreferredAndroidPlaceholderSetting,
                AndroidAppLibraryId = _instanceController.AppLibraryId.AsExplicitString()
            };
            // One extra is added using whatever name and value the switch left in place.
            launchGameRequest.IntentExtra.Add(new LaunchGameRequest.Types.IntentExtra
            {
                Name = extraName,
                Value = extraValue
            });

            // Not awaited; the maximized window mode is set inside this call.
            LaunchBuiltInAppOrShowErrorAsync(launchGameRequest);
        }

        /// <summary>
        /// Logs a continuation event when the link parses. The link is stored even when parsing
        /// fails.
        /// </summary>
        private void HandleSetContinuationDeepLinkRequest(SetContinuationDeepLinkRequest request,
            Responder<EmptyResponse, Datagram> responder)
        {
            _log.Info($"Received request to set continuation deep link: {request.ContinuationDeepLink}");
            responder.Respond(new EmptyResponse());
            var parsedDeepLink = DeepLinkUtil.ParseDeepLinkFromUrl(request.ContinuationDeepLink);
            if (parsedDeepLink == null)
            {
                _log.Error($"Invalid deep link: {request.ContinuationDeepLink}");
            }
            else
            {
                LogDeepLinkEvent(BattlestarEventCode.MobilePlayGamesInstinstantEvent_GameContinuationEvent,
                    parsedDeepLink.PackageName,
                    request.ContinuationDeepLink,
                    parsedDeepLink.Referrer,
                    parsedDeepLink.DocumentReferrer,
                    parsedDeepLink.SourcePath,
                    parsedDeepLink.InstallationIntentContained,
                    parsedDeepLink.ForHypervisorContinuation);
            }

            // The stored link is read later by the hypervisor flow, which clears it when no
            // restart is needed.
            _runtimeSettingsModule.ContinuationDeepLink = request.ContinuationDeepLink;
        }

        /// <summary>
        /// The log line records the package, title and whether desktop and start-menu shortcuts
        /// were requested, before the shortcut creation starts.
        /// </summary>
        private void HandleCreateShortcutsRequest(CreateShortcutsRequest request,
            Responder<EmptyResponse, Datagram> responder)
        {
            _log.Info($"Received request to create shortcuts for package {request.PackageName}.",
                $"Title: {request.Title}.", $"Desktop: {request.ShortcutType.Contains(CreateShortcutsRequest.Types.ShortcutType.Desktop)}.",
                $"Start Menu: {request.ShortcutType.Contains(CreateShortcutsRequest.Types.ShortcutType.StartMenu)}.");
            responder.Respond(new EmptyResponse());
            CreateShortcutsAsync(request);
        }

        /// <summary>
        /// Errors from shortcut creation are logged and not rethrown.
        /// </summary>
        private async Task CreateShortcutsAsync(CreateShortcutsRequest request)
        {
            try
            {
                await _appShortcutsController.HandleShortcutsCreationRequestAsync(request);
            }
            catch (Exception e)
            {
                _log.Error($"Could not create shortcut due to error: {e}");
            }
        }

        /// <summary>
        /// Converts each client setting into a service setting, copying category and state, and
        /// hands the whole sequence to the toast notification controller.
        /// </summary>
        private void HandleChangeNotificationSettingsRequest(ChangeNotificationSettingsRequest request,
            Responder<EmptyResponse, Datagram> responder)
        {
            _log.Info($"Received request to change notification settings");
            responder.Respond(new EmptyResponse());
            _toastNotificationStateController.ChangeNotificationSettings(request.ChangedNotificationSettings.Select(
                clientSetting => new UserNotificationSetting
                {
                    Category = clientSetting.Category,
                    SettingState = clientSetting.SettingState
                }));
        }

        /// <summary>
        /// The switch itself is left to the invalidation helper, which receives the full request.
        /// </summary>
        private void HandleSwitchInstanceRequest(SwitchInstanceRequest request,
            Responder<EmptyResponse, Datagram> responder)
        {
            _log.Info($"Received request to switch instances to {request.InstanceId}");
            responder.Respond(new EmptyResponse());
            _clientProcessInvalidationHelper.SwitchInstance(request);
        }

        /// <summary>
        /// Compares the stored setting with the current Windows setting under the lock and returns
        /// if they are equal. The update below runs after the lock is released;
        /// UpdateNotificationSettingsState takes the lock again itself and records the new value.
        /// </summary>
        private void HandleRefreshWindowsNotificationSettingRequest(RefreshWindowsNotificationSettingRequest request,
            Responder<EmptyResponse, Datagram> responder)
        {
            _log.Info($"Received request to refresh windows notification setting");
            responder.Respond(new EmptyResponse());
            using (Lock.On(_mutex))
            {
                if (_previousWindowsNotificationsSetting == _windowsNotificationSettingReader.AppNotificationSetting)
                {
                    return;
                }
            }

            // Resends the current notification settings, which also carry the new Windows enabled
            // flag.
            UpdateNotificationSettingsState(_toastNotificationStateController.ObservableState.GetCurrentState()
                .NotificationSettingsState);

            // The Windows setting's numeric value is logged as the event descriptor, alongside the
            // is-enabled metric code.
            _instanceController.RecorderLogger.LogInstantEventWithDescriptorAndMetric(
                BattlestarEventCode.MobilePlayGamesInstinstantEvent_WindowsNotificationSetting,
                (long)_windowsNotificationSettingReader.AppNotificationSetting,
                BattlestarEventMetricCode
                    .MobilePlayGamesInstinstanteventmetric_windows_notification_setting_is_enabled);
        }

        /// <summary>
        /// The avatar URL and gamer tag reach the instance marked as coming from the emulator.
        /// </summary>
        private void HandleUpdateProfileInfo(UpdateProfileInfoRequest request,
            Responder<EmptyResponse, Datagram> responder)
        {
            _log.Info($"Received request to update profile info");
            responder.Respond(new EmptyResponse());
            _instanceController.UpdateProfileInfoState(new ProfileInfo
            {
                AvatarImageUrl = request.AvatarImageUrl,
                GamerTag = request.GamerTag
            }, ProfileUpdateSource.FromEmulator);
        }

        /// <summary>
        /// The task is passed to BackgroundOperations rather than left unreferenced.
        /// </summary>
        private void HandlePreparePurchase(PreparePurchaseRequest request, Responder<EmptyResponse, Datagram> responder)
        {
            _log.Info($"Received request to prepare purchase");
            responder.Respond(new EmptyResponse());
            BackgroundOperations.Add(PreparePurchaseAsync(request));
        }

        /// <summary>
        /// The task is passed to BackgroundOperations rather than left unreferenced.
        /// </summary>
        private void HandleLaunchPurchase(LaunchPurchaseRequest request, Responder<EmptyResponse, Datagram> responder)
        {
            _log.Info($"Received request to launch purchase: {request}");
            responder.Respond(new EmptyResponse());
            BackgroundOperations.Add(LaunchPurchaseAsync(request));
        }

        /// <summary>
        /// Runs on the thread pool. It reports the id, total bytes and free bytes of each fixed
        /// volume back to the client as an UpdateInstallLocationInfo request. For example, two
        /// fixed drives produce two entries and no error message.
        /// </summary>
        private void HandleGetInstallLocationInfo(GetInstallLocationInfoRequest request,
            Responder<EmptyResponse, Datagram> responder)
        {
            _log.Info("Received request to get install location info.");
            responder.Respond(new EmptyResponse());
            BackgroundOperations.Add(Task.Run(() =>
            {
                var requestToService = new UpdateInstallLocationInfoRequest();

                requestToService.InstallLocationSpaceInfo.AddRange(_driveInfoModule.GetFixedVolumeInfo().Select(
                    (VolumeInfo driveData) =>
                        new UpdateInstallLocationInfoRequest.Types.InstallLocationSpaceInfo
                        {
                            VolumeId = new Google.Hpe.Shared.V1.VolumeId { VolumeId_ = driveData.VolumeId },
                            TotalSpaceBytes = driveData.TotalSizeBytes,
                            FreeSpaceBytes = driveData.AvailableFreeSpaceBytes
                        }));

                // With no volumes reported, an error message is set so the client can tell an
                // empty result apart from a successful one.
                if (requestToService.InstallLocationSpaceInfo.Count == 0)
                {
                    requestToService.ErrorMessage = "No fixed drives found or able to be queried.";
                }

                _ipcDispatcher.Request(IpcMethods.UpdateInstallLocationInfo, requestToService, _ => { });
            }));
        }

        /// <summary>
        /// Only the source process id from the request is passed on.
        /// </summary>
        private async Task PreparePurchaseAsync(PreparePurchaseRequest request)
        {
            _log.Info($"Calling GDS to prepare purchase");
            await _gdsBillingController.PreparePurchaseAsync(request.SourcePid);
        }

        /// <summary>
        /// A failed account id lookup logs an event, shows an error dialog and stops, without
        /// sending a completion to the client. Otherwise it gathers the referrer and records the
        /// purchase flag, then launches the purchase and rolls back the flag on a non-success
        /// result. It then either shows an error dialog for UnknownFailure or sends a completion
        /// for every other result.
        /// </summary>
        private async Task LaunchPurchaseAsync(LaunchPurchaseRequest request)
        {
            string accountId;
            try
            {
                accountId = await _authenticatedAccountController.AccountId;
            }
            catch (Exception e)
            {
                _log.Error($"Failed to fetch account id: {e}");
                _instanceController.RecorderLogger.LogInstantEvent(BattlestarEventCode
                    .MobilePlayGamesInstinstantEvent_UnableToFetchAccountIdError);
                await _dialogService.ShowThemedDialogAsync(new DialogModel
                {
                    Header = StringResources.GenericErrorWithErrorCodeTitle,
                    Body = StringResources.LaunchPurchaseErrorText,
                    PrimaryAction = StringResources.GenericYesButtonText
                });
                return;
            }

            // Stays null unless this is an app purchase with a saved referrer.
            string storedReferrer = null;
            if (request.IsAppPurchase())
            {
                storedReferrer = await _appLibraryModule.GetSavedInstallIntentAttributeReferrerAsync(request.ItemId);
                if (!string.IsNullOrEmpty(storedReferrer))
                {
                    _log.Info($"Using referrer {storedReferrer} for purchase request");
                }
            }

            // False when the acquisition information is missing or its device id is null or empty.
            // Only then is the purchase flag left untouched.
            var hasAndroidEmulatorAcquisitionInformation =
                !string.IsNullOrEmpty(request.AndroidEmulatorAcquisitionInformation?.AndroidDeviceId);
            
            if (hasAndroidEmulatorAcquisitionInformation)
            {
                _log.Info($"Saving Battlestar purchase flag for {request.ItemId}");
                // Saved before the purchase starts. The flag is cleared again below if the result
                // is anything other than Success.
                _appLibraryModule.SaveInstallIntentAttributes(
                    request.ItemId,
                    referrer: null,
                    isPurchasedThroughBattlestar: true);
            }

            // With the flag on, cancellation follows the enclosing account scope instead of this
            // controller's own InvalidationToken.
            var eventDrivenLaunchPurchase = _phenotypeFlagsController.Flags.ClientFeature
                .EnableEventDrivenLaunchPurchase;
            var invalidationToken = eventDrivenLaunchPurchase
                ? _authenticatedAccountController.GetEnclosingAccountScope().InvalidationToken
                : InvalidationToken;

            LaunchPurchaseResult result;
            try
            {
                result = await _gdsBillingController.LaunchPurchaseAsync(request, accountId, storedReferrer,
                    invalidationToken);
                _log.Info($"Purchase request ({request}) completed with result: {result}");
            }
            catch (OperationCanceledException e) when (invalidationToken.IsCancellationRequested)
            {
                // With the flag on, one combined reason code is logged. Otherwise the reason comes
                // from this scope's invalidation reason, with Unknown for reasons not listed.
                var invalidationReasonErrorCode = eventDrivenLaunchPurchase
                    ? PurchaseErrorScopeInvalidationReason.AccountRemovedOrClientProcessExitedWithEventDrivenPurchase
                    : FindInvalidationReason() switch
                    {
                        ClientProcessExitedReason => PurchaseErrorScopeInvalidationReason.ClientProcessExited,
                        UserContextChangedReason => PurchaseErrorScopeInvalidationReason.UserContextChanged,
                        _ => PurchaseErrorScopeInvalidationReason.Unknown
                    };
                _instanceController.RecorderLogger.LogInstantEventWithDescriptor(
                    BattlestarEventCode.MobilePlayGamesInstinstantEvent_PurchaseErrorScopeInvalidation,
                    (long)invalidationReasonErrorCode,
                    request.ToRecordDetails());
                    
                // A cancellation maps to Failure, so the client receives a completion rather than
                // the error dialog.
                result = LaunchPurchaseResult.Failure;
                _log.Info($"Launch purchase request for ({request}) canceled due to error: {e}");
            }
            catch (Exception e)
            {
                // Unexpected errors become UnknownFailure, which is the only result that shows the
                // error dialog below.
                result = LaunchPurchaseResult.UnknownFailure;
                _log.Error($"Launch purchase request for ({request}) failed due to error: {e}");
            }

            // Any non-success result, including UserCanceled and PaymentPending, clears the flag
            // saved earlier.
            if (hasAndroidEmulatorAcquisitionInformation && result != LaunchPurchaseResult.Success)
            {
                _log.Info($"Purchase failed for {request.ItemId}. Clearing Battlestar purchase flag.");
                _appLibraryModule.SaveInstallIntentAttributes(
                    request.ItemId,
                    referrer: null,
                    isPurchasedThroughBattlestar: false);
            }

            if (result == LaunchPurchaseResult.UnknownFailure)
            {
                await _dialogService.ShowThemedDialogAsync(new DialogModel
                {
                    Header = StringResources.GenericErrorWithErrorCodeTitle,
                    Body = StringResources.LaunchPurchaseErrorText,
                    PrimaryAction = StringResources.GenericYesButtonText
                });
            }
            else
            {
                // Every result except UnknownFailure reaches the client as a purchase completion.
                CompletePurchase(request.ItemId, request.ItemType, result, request.IsAppPurchase());
            }
        }

        /// <summary>
        /// An app purchase asks the client to show its post-purchase dialog; any other purchase
        /// asks it to do nothing.
        /// </summary>
        private void CompletePurchase(string itemId,
            int itemType,
            LaunchPurchaseResult purchaseResult,
            bool isAppPurchase)
        {
            _log.Info($"Sending ProcessPurchaseCompletionRequest: ({itemId}, {itemType}, {purchaseResult})");
            _ipcDispatcher.Request(IpcMethods.ProcessPurchaseCompletion,
                new ProcessPurchaseCompletionRequest
                {
                    ItemId = itemId,
                    ItemType = itemType,
                    PurchaseResult = ToServicePurchaseResultProto(purchaseResult),
                    PostPurchaseAction = isAppPurchase
                        ? ProcessPurchaseCompletionRequest.Types.PostPurchaseAction.ShowAppPostPurchaseDialog
                        : ProcessPurchaseCompletionRequest.Types.PostPurchaseAction.DoNothing
                }, _ => { });
        }

        /// <summary>
        /// Maps the five listed results one to one. Any other value, such as UnknownFailure,
        /// becomes Unknown, although LaunchPurchaseAsync handles UnknownFailure with a dialog and
        /// does not pass it here.
        /// </summary>
        private ProcessPurchaseCompletionRequest.Types.PurchaseResult ToServicePurchaseResultProto(
            LaunchPurchaseResult result)
        {
            return result switch
            {
                LaunchPurchaseResult.Success =>
                    ProcessPurchaseCompletionRequest.Types.PurchaseResult.Success,
                LaunchPurchaseResult.UserCanceled =>
                    ProcessPurchaseCompletionRequest.Types.PurchaseResult.UserCanceled,
                LaunchPurchaseResult.Failure =>
                    ProcessPurchaseCompletionRequest.Types.PurchaseResult.Failure,
                LaunchPurchaseResult.UserDismissed =>
                    ProcessPurchaseCompletionRequest.Types.PurchaseResult.UserDismissed,
                LaunchPurchaseResult.PaymentPending =>
                    ProcessPurchaseCompletionRequest.Types.PurchaseResult.PaymentPending,
                _ => ProcessPurchaseCompletionRequest.Types.PurchaseResult.Unknown
            };
        }

        /// <summary>
        /// A package counts as pmi when its name is a key in the current PC game library's PcGames
        /// map. For example, a name present there returns true and routes the request to the game
        /// controller.
        /// </summary>
        private async Task<bool> IsPmiPackageAsync(string packageName)
        {
            try
            {
                var result = await WhenActive(_instanceController.PcGameLibraryScope)
                    .AsyncReturn(async (s, ct) =>
                        (await s.PcGameLibraryState.GetCurrentStateAsync(ct)).PcGames.ContainsKey(packageName));
                _log.Info($"handling {packageName} request as {(result ? "pmi" : "not pmi")}");
                return result;
            }
            catch
            {
                // Any failure, including an inactive library scope, yields false, so the request
                // falls back to the app library path.
                _log.Info($"falling back to handling {packageName} request as not pmi");
                return false;
            }
        }
    }
}

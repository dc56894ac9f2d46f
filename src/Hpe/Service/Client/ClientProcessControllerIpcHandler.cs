/*
 * Routes client-process IPC requests for a single connection to the client-side services that act
 * on them. The constructor wraps the dispatcher in its own request handler manager and registers
 * six fixed handlers. RegisterActiveAccountRequestHandlers adds two more, for refreshing the
 * access token and removing the account, once an account controller exists. Every handler replies
 * with an EmptyResponse before it does its work, so the reply never reports whether that work
 * succeeded. The OSS license request runs on in the background to find the foreground instance
 * before launching a page. Dispose releases the manager and, with it, the registrations.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

using Google.Hpe.Scoping;
using Google.Hpe.Service.Instances;
using Google.Play.Games.Ipc;
using Google.Play.Games.Logging;
using Google.Play.Games.Utils;
using Google.Play.Games.Utils.AutoFactory;
using Google.Play.Games.Service.Ipc;
using Google.Play.Games.Service.Resources;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Service.Feedback;
using Google.Hpe.Service.UserSettings;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.Client
{
    /// <summary>
    /// Component responsible for handling connection-scoped IPC events received by the client process.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Each instance is capable of handling one active connection at a time, and must be disposed to
    /// release resources once the connection is closed. It is recommended to use the
    /// <see cref="ClientProcessControllerIpcHandler.Factory"/> to create instances.
    /// </para>
    /// 
    /// <para>
    /// For some requests, this requires interaction with other client-side components, and should be
    /// used sparingly for such cases. Implementation of IPC event handlers should preferably be housed
    /// in other components; these handlers include helper initializers for components that are solely
    /// meant to serve IPC events.
    /// </para>
    /// </remarks>
    public sealed class ClientProcessControllerIpcHandler : ScopeHosted, IDisposable
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        /// <summary>
        /// Implements simple constructor-argument injection for
        /// <see cref="ClientProcessControllerIpcHandler"/>.
        /// </summary>
        public class Factory
        {
            /// <summary>
            /// Services shared by every handler this factory creates. Create supplies the
            /// per-connection dependencies alongside them.
            /// </summary>
            private readonly IFeedbackModule _feedbackModule;
            private readonly IAboutBoxShower _aboutBoxShower;
            private readonly IClientStateModule _clientStateModule;
            private readonly IInstancesModule _instancesModule;

            /// <summary>
            /// Only stores its arguments. The null checks happen in the handler's constructor, when
            /// Create is called.
            /// </summary>
            public Factory(IFeedbackModule feedbackModule, IAboutBoxShower aboutBoxShower,
                   IClientStateModule clientStateModule, IInstancesModule instancesModule)
            {
                _feedbackModule = feedbackModule;
                _aboutBoxShower = aboutBoxShower;
                _clientStateModule = clientStateModule;
                _instancesModule = instancesModule;
            }

            /// <summary>
            /// Constructs the <see cref="ClientProcessControllerIpcHandler"/>.
            /// </summary>
            public ClientProcessControllerIpcHandler Create(
                    IUserSettingsController userSettingsController, IAppLibraryController appLibraryController,
                    IClientProcessInvalidationHelper clientProcessInvalidationHelper,
                    IIpcDispatcher<Datagram> ipcDispatcher)
            {
                // Passes the stored services first and the per-connection arguments after, in the
                // order the private constructor declares them.
                return new ClientProcessControllerIpcHandler(_feedbackModule, _aboutBoxShower,
                    _clientStateModule, _instancesModule, userSettingsController, appLibraryController,
                    clientProcessInvalidationHelper, ipcDispatcher);
            }
        }

        private readonly IAppLibraryController _appLibraryController;
        private readonly IClientProcessInvalidationHelper _clientProcessInvalidationHelper;
        private readonly IClientStateModule _clientStateModule;
        private readonly IFeedbackModule _feedbackModule;
        private readonly IUserSettingsController _userSettingsController;
        private readonly IAboutBoxShower _aboutBoxShower;
        private readonly IInstancesModule _instancesModule;
        private readonly IIpcRequestHandlerManager<Datagram> _ipcRequestHandlerManager;

        /// <summary>
        /// Registers all connection-level handlers before returning, so a new instance is already
        /// wired to the dispatcher. Account handlers come later, through
        /// RegisterActiveAccountRequestHandlers.
        /// </summary>
        [AutoFactory]
        private ClientProcessControllerIpcHandler(
            [Injected] IFeedbackModule feedbackModule,
            [Injected] IAboutBoxShower aboutBoxShower,
            [Injected] IClientStateModule clientStateModule,
            [Injected] IInstancesModule instancesModule,
            IUserSettingsController userSettingsController,
            IAppLibraryController appLibraryController,
            IClientProcessInvalidationHelper clientProcessInvalidationHelper,
            IIpcDispatcher<Datagram> ipcDispatcher)
        {
            // Each dependency goes through Require.NotNull, and the value it returns is what gets
            // stored.
            _clientProcessInvalidationHelper = Require.NotNull(clientProcessInvalidationHelper);
            _clientStateModule = Require.NotNull(clientStateModule);
            _feedbackModule = Require.NotNull(feedbackModule);
            _userSettingsController = Require.NotNull(userSettingsController);
            _appLibraryController = Require.NotNull(appLibraryController);
            _aboutBoxShower = Require.NotNull(aboutBoxShower);
            _instancesModule = Require.NotNull(instancesModule);
            // The dispatcher is checked but not kept. Only the manager built from it below holds
            // onto it.
            Require.NotNull(ipcDispatcher);
            // This manager belongs to this instance alone, and Dispose releases it.
            _ipcRequestHandlerManager = new IpcRequestHandlerManager<Datagram>(ipcDispatcher);
            // Runs last, after every field the handler methods read has been assigned.
            InitializeClientProcessHandlers();
        }

        /// <summary>
        /// The account controller is not a field. Each lambda captures it, so these two handlers
        /// act on whichever controller was passed in this call.
        /// </summary>
        public void RegisterActiveAccountRequestHandlers(IAccountController accountController)
        {
            _ipcRequestHandlerManager.RegisterRequestHandler(
                IpcMethods.RefreshAccessToken,
                (RefreshAccessTokenRequest request, Responder<EmptyResponse, Datagram> responder) =>
                {
                    _log.Info($"Received refresh access token request");
                    responder.Respond(new EmptyResponse());
                    // The token reset starts only after the empty reply has been sent.
                    accountController.ResetAndFetchNewAccessToken();
                });

            _ipcRequestHandlerManager.RegisterRequestHandler(
                IpcMethods.RemoveAccount,
                (RemoveAccountRequest request, Responder<EmptyResponse, Datagram> responder) =>
                {
                    _log.Info($"Received request to sign out");
                    responder.Respond(new EmptyResponse());
                    // Sends a new request whose Email comes from the captured account controller.
                    // The fields of the incoming RemoveAccountRequest are not used.
                    _clientProcessInvalidationHelper.RemoveAccount(new RemoveAccountRequest
                    {
                        Email = accountController.Email
                    });
                });
        }

        /// <summary>
        /// Each lambda forwards to a private method of the same name. The method checks nothing
        /// else before acting.
        /// </summary>
        private void InitializeClientProcessHandlers()
        {
            _ipcRequestHandlerManager.RegisterRequestHandler(
                IpcMethods.ChangeUserSettings,
                (ChangeUserSettingsRequest request, Responder<EmptyResponse, Datagram> responder) =>
                    HandleChangeUserSettingsRequest(request, responder));

            _ipcRequestHandlerManager.RegisterRequestHandler(
                IpcMethods.DesktopClientState,
                (DesktopClientState request, Responder<EmptyResponse, Datagram> responder) =>
                    HandleDesktopClientStateRequest(request, responder));

            _ipcRequestHandlerManager.RegisterRequestHandler(
                IpcMethods.LaunchFeedback,
                (LaunchFeedbackRequest request, Responder<EmptyResponse, Datagram> responder) =>
                    HandleLaunchFeedbackRequest(request, responder));

            _ipcRequestHandlerManager.RegisterRequestHandler(
                IpcMethods.LaunchOssLicensePage,
                (LaunchOssLicensePageRequest request, Responder<EmptyResponse, Datagram> responder) =>
                    HandleLaunchOssLicensePageRequest(request, responder));

            _ipcRequestHandlerManager.RegisterRequestHandler(
                IpcMethods.RestartClient,
                (RestartClientRequest request, Responder<EmptyResponse, Datagram> responder) =>
                    HandleRestartClientRequest(request, responder));

            _ipcRequestHandlerManager.RegisterRequestHandler(
                IpcMethods.ShowAboutBox,
                (ShowAboutBoxRequest request, Responder<EmptyResponse, Datagram> responder) =>
                    HandleShowAboutBoxRequest(request, responder));
        }

        /// <summary>
        /// Replies first, then passes the full request on to the user settings controller.
        /// </summary>
        private void HandleChangeUserSettingsRequest(ChangeUserSettingsRequest request, Responder<EmptyResponse, Datagram> responder)
        {
            _log.Info($"Received Change user settings request");
            responder.Respond(new EmptyResponse());
            _userSettingsController.ProcessChangeUserSettingsRequest(request);
        }

        /// <summary>
        /// The received DesktopClientState is written as is through the client state module's
        /// Mutation.
        /// </summary>
        private void HandleDesktopClientStateRequest(DesktopClientState request, Responder<EmptyResponse, Datagram> responder)
        {
            _log.Info($"Received new desktop client state.");
            responder.Respond(new EmptyResponse());
            _clientStateModule.Mutation.SetDesktopClientState(request);
        }

        /// <summary>
        /// Acks without logging, then hands the request to the feedback module.
        /// </summary>
        private void HandleLaunchFeedbackRequest(LaunchFeedbackRequest request, Responder<EmptyResponse, Datagram> responder)
        {
            responder.Respond(new EmptyResponse());
            _feedbackModule.LaunchFeedback(request);
        }

        private void HandleLaunchOssLicensePageRequest(LaunchOssLicensePageRequest request, Responder<EmptyResponse, Datagram> responder)
        {
            _log.Info($"Received request to launch OSS license page.");

            responder.Respond(new EmptyResponse());

            // The returned task is discarded, so this handler returns right after replying. The
            // lookup and launch finish later, after the caller already has its empty response.
            _ = LaunchOssLicensePageAsync();

            // Resolves the foreground instance's app library id, builds a launch request for the
            // chosen license page and launches it. Any failed step ends it without launching.
            async Task LaunchOssLicensePageAsync()
            {
                string androidAppLibraryId = await GetForegroundAppLibraryIdAsync();
                // A null id covers three cases: no app library id on the foreground instance, a
                // scope invalidated during lookup, or no active foreground instance at all.
                if (androidAppLibraryId == null)
                {
                    _log.Warn($"Ignoring OSS license page launch request: No active foreground instance.");
                    return;
                }

                // These settings are shared by all three pages. Each one keeps an existing run,
                // opens windowed, is marked as invoked internally and is tied to the foreground
                // instance's app library id.
                var launchRequest = new LaunchGameRequest
                {
                    PreserveIfAlreadyRunning = true,
                    Title = StringResources.OpenSourceLicensePageTitle,
                    LaunchSource = LaunchGameSource.InvokedInternally,
                    VmWindowMode = WindowState.Types.Mode.Windowed,
                    AndroidAppLibraryId = androidAppLibraryId
                };
                // Sets the target for each page. ClientPage and RuntimePage set PackageName and
                // ClassName to the same license activity in different packages. ServicesPage sets
                // PackageName and Action instead of ClassName.
                switch (request.LicensePage)
                {
                    case LaunchOssLicensePageRequest.Types.LicensePage.ClientPage:
                        launchRequest.PackageName = "com.android.vending";
                        launchRequest.ClassName = "com.google.android.libraries.social.licenses.LicenseMenuActivity";
                        break;
                    case LaunchOssLicensePageRequest.Types.LicensePage.RuntimePage:
                        launchRequest.PackageName = "com.google.android.play.games";
                        launchRequest.ClassName = "com.google.android.libraries.social.licenses.LicenseMenuActivity";
                        break;
                    case LaunchOssLicensePageRequest.Types.LicensePage.ServicesPage:
                        launchRequest.PackageName = "com.google.android.gms";
                        launchRequest.Action = "com.google.android.gms.app.settings.licenses.VIEW_LICENSES";
                        break;
                    default:
                        // A LicensePage value outside the three cases is logged and nothing is
                        // launched.
                        _log.Error($"Unrecognized LicensePage {request.LicensePage}");
                        return;
                }

                // Only reached when one of the three cases set the target fields.
                await _appLibraryController.LaunchAsync(launchRequest);
            }
        }

        /// <summary>
        /// First waits until the instances controller is active and reads its foreground instance
        /// scope. Then it waits on that scope and returns the instance's AppLibraryId as an
        /// explicit string, or null when there is no id.
        /// </summary>
        private async Task<string> GetForegroundAppLibraryIdAsync()
        {
            try
            {
                // WhenActive and BlockingReturn come from ScopeHosted. They run the lambda against
                // the controller once its scope is active.
                Scoped<IInstanceController> foregroundInstance = await WhenActive(_instancesModule.Controller).BlockingReturn(
                           c => c.GetForegroundInstanceScope());
                // The lambda returns the controller unchanged, so this await only waits for the
                // foreground instance scope to become active.
                return (await WhenActive(foregroundInstance).BlockingReturn(c => c))
                    .AppLibraryId?.AsExplicitString();
            }
            catch (ScopeInvalidatedException)
            {
                // An invalidated scope at either step counts as having no foreground instance. The
                // caller then logs a warning and skips the launch.
                return null;
            }
        }

        /// <summary>
        /// Acks first, then asks the invalidation helper to restart.
        /// </summary>
        private void HandleRestartClientRequest(RestartClientRequest request, Responder<EmptyResponse, Datagram> responder)
        {
            _log.Info($"Received restart client request");
            responder.Respond(new EmptyResponse());
            _clientProcessInvalidationHelper.Restart();
        }

        private void HandleShowAboutBoxRequest(ShowAboutBoxRequest request, Responder<EmptyResponse, Datagram> responder)
        {
            // Unlike the other handlers, this one replies before logging the request.
            responder.Respond(new EmptyResponse());
            _log.Info($"Received ShowAboutBoxRequest");
            _aboutBoxShower.ShowAboutBox();
        }

        public void Dispose()
        {
            // Releases the manager created in the constructor, including the account handlers if
            // any were registered.
            _ipcRequestHandlerManager.Dispose();
        }
    }

    /// <summary>
    /// A reason type that derives from SingletonReason with itself as the type argument and adds no
    /// members of its own.
    /// </summary>
    public class ClientProcessExitedReason : SingletonReason<ClientProcessExitedReason> {}
}

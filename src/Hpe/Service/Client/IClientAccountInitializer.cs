using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.V1;
using Google.Play.Games.Ipc;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.AndroidUsers;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Hpe.Service.Client
{
    /// <summary>
    /// Handles account onboarding
    /// </summary>
    public interface IClientAccountInitializer
    {
        /// <summary>
        /// This method is here to resolve a race condition bug. There is a race between 2 things:
        /// 1) Starting the communication set up - which take some time and results in ClientIpcFacade.WebAppLoaded event being raised
        /// 2) Start opening sign-in page and taking user through the login flow
        /// If we are slow at establishing the communication, we could have missed the LoginRequested event 
        /// and go into a state where user has to click on sign in button on web server to trigger the login flow again.
        /// This method attempts to solve the problem.
        /// </summary>
        Task<bool> OpenSignInPageAndWaitForLoginRequestAsync(CancellationToken cancelToken);

        /// <summary>
        /// postAuthenticationNavigationCallback is an action to run after authentication.
        /// cancelToken cancels the flow.
        /// </summary>
        Task<bool> EnsureAuthenticatedOnboardedClientAsync(IAccountController accountController,
                    Action postAuthenticationNavigationCallback, CancellationToken cancelToken);

        /// <summary>
        /// Creates account initializers.
        /// </summary>
        public interface IFactory
        {
            /// <summary>
            /// clientStartupTimer is the stopwatch that times client startup.
            /// </summary>
            IClientAccountInitializer Create(IClientProcessInvalidationHelper clientProcessInvalidationHelper , System.Diagnostics.Stopwatch clientStartupTimer,
                IIpcDispatcher<Datagram> ipcDispatcher);
        }
    }
}

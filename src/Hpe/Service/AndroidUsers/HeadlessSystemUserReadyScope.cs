/*
 * A scope that, while active, serves as the ready controller for the headless system user, Android
 * user id 0. Activation obtains the emulator requests controller through AddGuardiansAsync on the
 * emulator requests scope. It keeps that controller and starts copying emulator state into the
 * shared user observable, handing over the scope's invalidation token. Launch and exit requests
 * are stamped with user id 0 and forwarded to that controller, while the other controller
 * operations throw NotSupportedException. On invalidation the user's PCS state is cleared and its
 * running state reset to NotStarted.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.AndroidUsers.API;
using Google.Play.Games.Service.Emulator.API;

namespace Google.Hpe.Service.AndroidUsers
{
    public class HeadlessSystemUserReadyScope : Scope, IAndroidUserReadyController
    {
        private readonly Scoped<IEmulatorAndroidUserRequestsController> _emulatorRequestsScope;
        private readonly IEmulatorModule _emulatorModule;
        private readonly MutableProtoObservable<AndroidUsersState.Types.AndroidUser> _androidUserState;
        /// <summary>
        /// Stays null until OnActivatingAsync assigns it, so LaunchAsync and ExitCurrentAppAsync
        /// rely on activation having finished.
        /// </summary>
        private IEmulatorAndroidUserRequestsController _emulatorAndroidUserRequestsController;

        /// <summary>
        /// Provides this object to consumers only while the scope is active, via WhenActive.
        /// </summary>
        public Scoped<IAndroidUserReadyController> AsScopedAndroidUserReadyController { get; }

        /// <summary>
        /// Hides the base Invalidate with new and only forwards to it; reason defaults to null.
        /// </summary>
        new public void Invalidate(IScopeInvalidationReason reason = null)
        {
            base.Invalidate(reason);
        }

        public HeadlessSystemUserReadyScope(
            Scoped<IEmulatorAndroidUserRequestsController> emulatorRequestsScope,
            IEmulatorModule emulatorModule,
            MutableProtoObservable<AndroidUsersState.Types.AndroidUser> androidUserState)
            : base()
        {
            _emulatorRequestsScope = Require.NotNull(emulatorRequestsScope);
            _emulatorModule = Require.NotNull(emulatorModule);
            _androidUserState = Require.NotNull(androidUserState);

            AsScopedAndroidUserReadyController = WhenActive()
                .JustProvide<IAndroidUserReadyController>(this);
        }

        protected override async Task OnActivatingAsync()
        {
            var emulatorAndroidUserRequestsController =
                await AddGuardiansAsync(_emulatorRequestsScope);
            _emulatorAndroidUserRequestsController =
                emulatorAndroidUserRequestsController;

            // The returned task is not awaited, so activation does not wait for it; the scope's
            // InvalidationToken is passed so the observation can end when the scope is
            // invalidated.
            UserStateUtils.ObserveEmulatorStateAsync(
                _emulatorModule, _androidUserState, InvalidationToken);
        }

        protected override void OnInvalidated()
        {
            // Resets the shared user entry after the scope ends, so readers of the user state do
            // not keep seeing a PCS state or running status from it.
            _androidUserState.Mutate(androidUser =>
            {
                androidUser.PcsAndroidUserState = null;
                androidUser.RunningState = AndroidUsersState.Types.AndroidUserRunningState.NotStarted;
                return true;
            });
        }

        /// <summary>
        /// The headless system user is always Android user 0; a new AndroidUserId message is built
        /// on each call.
        /// </summary>
        private static AndroidUserId CreateAndroidUserIdForRequest() => new AndroidUserId { Id = 0 };

        public Task<bool> LaunchAsync(
            LaunchGamePcsRequest request,
            CancellationToken cancellationToken)
        {
            Require.NotNull(request);

            // Any user id the caller set is overwritten, and the caller's request object is
            // changed in place.
            request.UserId = CreateAndroidUserIdForRequest();

            return _emulatorAndroidUserRequestsController.LaunchAsync(
                request,
                cancellationToken);
        }

        public Task<bool> ExitCurrentAppAsync(ExitGameRequest request)
        {
            Require.NotNull(request);

            // As in LaunchAsync, the caller's request is stamped with user 0 in place.
            request.UserId = CreateAndroidUserIdForRequest();

            return _emulatorAndroidUserRequestsController.ExitCurrentAppAsync(request);
        }

        public Task ResetAdIdAsync(ResetAdIdRequest request)
        {
            // Only launch and exit are supported; this and each method below throws synchronously,
            // before any task exists, rather than returning a faulted task.
            throw new NotSupportedException(
                "Headless system user ready scope does not support ResetAdId.");
        }

        public Task PerformGameNotificationActionAsync(AndroidNotificationAction action)
        {
            throw new NotSupportedException(
                "Headless system user ready scope does not support notifications.");
        }

        public Task<bool> InstallAsync(InstallGameRequest request, CancellationToken cancellationToken)
        {
            throw new NotSupportedException(
                "Headless system user ready scope does not support install.");
        }

        public Task<bool> CancelInstallAsync(CancelInstallRequest request)
        {
            throw new NotSupportedException(
                "Headless system user ready scope does not support cancel install.");
        }

        public Task<bool> UninstallAsync(UninstallGameRequest request)
        {
            throw new NotSupportedException(
                "Headless system user ready scope does not support uninstall.");
        }

        public Task<bool> SendSecurityChallengeToAndroidAsync(SecurityChallenge challenge)
        {
            throw new NotSupportedException(
                "Headless system user ready scope does not support security challenge.");
        }

        public Task<bool> SendPlayProtectScanRequestAsync()
        {
            throw new NotSupportedException(
                "Headless system user ready scope does not support Play Protect scan.");
        }
    }
}

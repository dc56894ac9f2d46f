/*
 * Represents the Android system user (user id 0) in a headless context as a scope that, once
 * active, offers itself as its IAndroidUserController. On activation it registers the emulator
 * controller as a guardian, and it also registers the account's enclosing scope when an account
 * controller was given. A ready sub-scope is built on demand under a lock. Building it waits for
 * the emulator ready scope, obtains that scope's Android user requests controller, and wraps it in
 * a HeadlessSystemUserReadyScope that receives this object's user-state observable. An invalidated
 * ready scope is replaced on the next request, while IfAndroidUserReady only reports the current
 * one.
 */
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.AndroidUsers.API;
using Google.Play.Games.Service.Emulator.API;
using Google.Play.Games.Service.Recorder.API;

namespace Google.Hpe.Service.AndroidUsers
{
    /// <summary>
    /// System user scope.
    /// </summary>
    public class HeadlessSystemUserScope : Scope, IAndroidUserController
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly IEmulatorModule _emulatorModule;
        private readonly IRecorderModule _recorderModule;
        /// <summary>
        /// Serializes the check-and-build in GetOrCreateReadyScope, so concurrent callers share one
        /// ready scope instead of each building their own.
        /// </summary>
        private readonly object _lock = new();
        /// <summary>
        /// Starts from the default built in the constructor and is handed to every ready scope
        /// built here, so they all share this one observable instance.
        /// </summary>
        private readonly MutableProtoObservable<AndroidUsersState.Types.AndroidUser> _androidUserState;

        /// <summary>
        /// Volatile so that IfAndroidUserReady can read the latest ready scope without taking
        /// _lock; it stays null until a ready scope is first requested.
        /// </summary>
        private volatile BuiltScopedEntity<IAndroidUserReadyController> _readyScope;
        /// <summary>
        /// Assigned only in OnActivatingAsync, so every method that uses it relies on this scope
        /// having activated first.
        /// </summary>
        private IEmulatorController _emulatorController;

        /// <summary>
        /// ID of the system user.
        /// </summary>
        public AndroidUserToken Token => AndroidUsersConstants.SystemUserToken;

        /// <summary>
        /// Email account configured as the system user. May be empty if not signed in.
        /// </summary>
        public string Email => _androidUserState.GetCurrentState().Email;

        /// <summary>
        /// Live state of the android users protocol managed by PCS.
        /// </summary>
        public IStateObservable<AndroidUsersState.Types.AndroidUser> AndroidUserState => _androidUserState.AsStateObservable;

        /// <summary>
        /// Scoped controller for the android user.
        /// </summary>
        public Scoped<IAndroidUserController> AsScopedController { get; }

        /// <summary>
        /// Account controller for headless system user, if configured.
        /// </summary>
        public IAccountController AccountController { get; }

        /// <summary>
        /// Recorder logger for headless system user.
        /// </summary>
        public IRecorderLogger RecorderLogger { get; }

        /// <summary>
        /// Invalidates this scope.
        /// </summary>
        public new void Invalidate(IScopeInvalidationReason reason = null)
        {
            base.Invalidate(reason);
        }

        /// <summary>
        /// Creates a new headless system user scope.
        /// </summary>
        public HeadlessSystemUserScope(IEmulatorModule emulatorModule, IRecorderModule recorderModule, IAccountController accountController = null)
        {
            _emulatorModule = Require.NotNull(emulatorModule);
            _recorderModule = Require.NotNull(recorderModule);
            AccountController = accountController;
            // Uses the account-specific recorder logger when an account controller is supplied,
            // otherwise the global one; the initial state's Email likewise falls back to an empty
            // string.
            RecorderLogger = accountController != null
                ? _recorderModule.GetAccountRecorderLogger(accountController)
                : _recorderModule.GlobalRecorderLogger;

            // Default android user state for system user.
            _androidUserState = new MutableProtoObservable<AndroidUsersState.Types.AndroidUser>(new AndroidUsersState.Types.AndroidUser
            {
                AndroidUserToken = AndroidUsersConstants.SystemUserToken,
                Email = accountController?.Email ?? string.Empty,
                UserId = new AndroidUserId { Id = 0 },
                UserSerialNumber = 0L,
                IsSignedIn = false,
                RunningState = AndroidUsersState.Types.AndroidUserRunningState.NotRunning,
                PcsAndroidUserState = new AndroidUserState { UserId = new AndroidUserId { Id = 0 } }
            });

            // Exposes this object as the controller through WhenActive, tying the scoped
            // controller to this scope's active state.
            AsScopedController = WhenActive().JustProvide<IAndroidUserController>(this);
        }

        /// <summary>
        /// Called just before becoming active.
        /// </summary>
        protected override async Task OnActivatingAsync()
        {
            // Stores the controller returned by AddGuardiansAsync for the ready-scope methods
            // below.
            _emulatorController = await AddGuardiansAsync(_emulatorModule.Controller);
            if (AccountController != null)
            {
                // Without an account controller, the emulator controller is the only guardian
                // added.
                await AddGuardiansAsync(AccountController.GetEnclosingAccountScope());
            }
        }

        /// <summary>
        /// Gets or creates the Android user ready scope.
        /// </summary>
        private Scoped<IAndroidUserReadyController> GetOrCreateReadyScope()
        {
            using (Lock.On(_lock))
            {
                // Rebuilds when no ready scope exists yet or the previous one was invalidated; a
                // scope that is active or still being built is reused.
                if (_readyScope == null || _readyScope.IsInvalidated)
                {
                    _readyScope = BuildAndroidUserReadyScope();
                }

                return _readyScope;
            }
        }

        /// <summary>
        /// Builds Android user ready scope.
        /// </summary>
        private BuiltScopedEntity<IAndroidUserReadyController> BuildAndroidUserReadyScope()
        {
            // The body runs when the scope is built and passes its cancellationToken to the
            // emulator wait.
            return WhenActive().AsyncProvideFrom(async cancellationToken =>
            {
                _log.Info($"Waiting for emulator to be ready.");
                await _emulatorController.WaitUntilEmulatorReadyScopeAvailableAsync(cancellationToken);
                Scoped<IEmulatorReadyController> emulatorReadyScope = _emulatorController.GetEmulatorReadyScope();

                Scoped<IEmulatorAndroidUserRequestsController> emulatorAndroidUserRequestsController;
                try
                {
                    // Waits until the emulator ready scope is active and fetches its requests
                    // controller; if that scope is invalidated instead, a
                    // ScopeInvalidatedException is thrown.
                    emulatorAndroidUserRequestsController = await WhenActive(emulatorReadyScope)
                        .BlockingReturn(s => s.GetAndroidUserRequestsController());
                }
                catch (ScopeInvalidatedException invalidationException)
                {
                    // Converts invalidation into an aborted-operation exception carrying the
                    // reason found on the original exception, or null when that reason is not an
                    // IScopeInvalidationReason.
                    throw new ScopeOperationAbortedException
                    {
                        // NB: Preserving invalidation reason here assumes underlying emulator scopes propagate it.
                        InvalidationReason = invalidationException.FindInvalidationReason() as IScopeInvalidationReason
                    };
                }

                _log.Info($"Adopting new headless user ready scope.");
                var newReadyScope = new HeadlessSystemUserReadyScope(
                    emulatorAndroidUserRequestsController,
                    _emulatorModule,
                    _androidUserState);
                // The new ready scope receives the same _androidUserState instance, so it works on
                // the state exposed by AndroidUserState.
                Adopt(newReadyScope);
                return newReadyScope.AsScopedAndroidUserReadyController;
            });
        }

        public async Task WaitUntilAndroidUserReadyScopeAvailableAsync(CancellationToken cancellationToken)
        {
            // Waits for the emulator, then makes sure a ready scope exists, without waiting for
            // that scope to become active.
            await _emulatorController.WaitUntilEmulatorReadyScopeAvailableAsync(cancellationToken);
            GetOrCreateReadyScope();
        }

        public Scoped<IAndroidUserReadyController> EnsureAndroidUserReady()
        {
            _log.Info($"Requesting emulator start.");
            // The start task is not awaited, so the ready scope is returned without waiting for
            // the emulator to start.
            _emulatorController.StartEmulatorAsync(false);
            return GetOrCreateReadyScope();
        }

        public Scoped<IAndroidUserReadyController> WhenAndroidUserReady()
        {
            return GetOrCreateReadyScope();
        }

        public Scoped<IAndroidUserReadyController> IfAndroidUserReady()
        {
            // Reads the volatile field once without the lock and never builds anything; a missing
            // or not-yet-active scope yields Invalidated.
            var currentScope = _readyScope;
            if (currentScope == null || !currentScope.IsActive)
            {
                return Scoped<IAndroidUserReadyController>.Invalidated;
            }

            return currentScope;
        }

        /// <summary>
        /// Removes the system user.
        /// </summary>
        public void Remove()
        {
            // Removing the system user only invalidates this scope.
            Invalidate();
        }

        /// <inheritdoc />
        public Task ResetPurchaseAuthSettingsAsync(ResetPurchaseAuthSettingsRequest request)
        {
            // Not supported in headless system user context
            throw new System.NotSupportedException("Headless system user scope does not support ResetPurchaseAuthSettings.");
        }
    }
}

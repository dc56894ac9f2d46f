/*
 * Drives a developer emulator flow, aiming to keep a single signed-in, onboarded account paired
 * with a running, visible emulator. Once the emulator controller scope is active, initialization
 * combines the accounts state and emulator state into one observable DevSignInState stream, then
 * two loops consume that stream concurrently. One loop waits for an onboarded account, launches
 * the emulator and creates its system Android user, then shows the window. The other forces a
 * sign-out and a fresh sign-in when the account vanishes from the emulator's system user. Public
 * entry points run the same sign-in helpers and restart the launch loop in the background.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.Emulator;
using Google.Hpe.Service.KiwiEmulator.Window;
using Google.Hpe.Service.RuntimeSettings;
using Google.Hpe.Service.Util;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.AndroidUsers.API;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.Emulator.API;
using static Google.Hpe.Service.V1.App.Types;
using static Google.Hpe.Utils.Lock;

namespace Google.Hpe.Service.Dev
{
    /// <summary>
    /// Implementation notes: This module assumes there will only be one account being used.
    /// </summary>
    public class DevSignInModule : Module<Visible, BssStages.DevEmulator>, IDevSignInModuleTestInterface, IDevSignInModule
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly IAccountsModule _accountsModule;
        private readonly IAndroidUsersModule _androidUsersModule;
        /// <summary>
        /// Source of the emulator controller scope that gates activation of this module and of
        /// emulator launch requests.
        /// </summary>
        private readonly IEmulatorModule _emulatorModuleRef;
        private readonly IRuntimeSettingsModule _runtimeSettingsModule;
        private readonly IBattlestarEnvironment _battlestarEnvironment;
        /// <summary>
        /// Scope that runs initialization followed by the operating loops; LaunchEmulatorWithSignIn
        /// and the test hook both wait on it.
        /// </summary>
        private readonly Scope _moduleScope;

        /// <summary>
        /// Built in InitializeModuleAsync, so it is null until the module scope has started
        /// initializing; the loops and test hook assume it is set.
        /// </summary>
        private IAsyncObservable<DevSignInState> _devSignInState;
        /// <summary>
        /// Captured at initialization and later used to reach the emulator-ready scope for surface
        /// requests.
        /// </summary>
        private IEmulatorController _emulatorController;

        public DevSignInModule(
            IAccountsModule accountsModule,
            IAndroidUsersModule androidUsersModule,
            IEmulatorModule emulatorModuleRef,
            IRuntimeSettingsModule runtimeSettingsModule,
            IBattlestarEnvironment battlestarEnvironment,
            IDevEmulatorTipNotificationsController emulatorTipNotificationsController)
        {
            _accountsModule = Require.NotNull(accountsModule);
            _androidUsersModule = Require.NotNull(androidUsersModule);
            _emulatorModuleRef = Require.NotNull(emulatorModuleRef);
            _runtimeSettingsModule = Require.NotNull(runtimeSettingsModule);
            _battlestarEnvironment = Require.NotNull(battlestarEnvironment);

            Host(emulatorTipNotificationsController);

            // InitializeModuleAsync must finish before OperateModuleAsync starts, because the
            // loops read _devSignInState, which is assigned during initialization.
            _moduleScope = WhenActive(_emulatorModuleRef.Controller)
                .After(InitializeModuleAsync)
                .AsyncCall(OperateModuleAsync);
        }

        private async Task InitializeModuleAsync(IEmulatorController emulatorController, CancellationToken ct)
        {
            _emulatorController = emulatorController;

            // Each DevSignInState is rebuilt by MergeAccountsAndEmulatorState from the latest
            // accounts state and emulator state.
            _devSignInState = _accountsModule.AccountsState.Combine(
                _emulatorModuleRef.ObservableEmulatorState,
                MergeAccountsAndEmulatorState);
            // More than one account is treated like none here, because GetSingleAccountOrNull
            // returns null in both cases and the recreate step is skipped.
            AccountsState.Types.Account authAccount = GetSingleAccountOrNull(
                (await _accountsModule.AccountsState.GetCurrentStateAsync(ct)).Accounts.Values);
            // Recreation only applies to an account that finished onboarding and has an email,
            // since the email keys both the account scope and the Android user.
            if (authAccount is { IsOnboarded: true } && authAccount.Email is { } authEmail)
            {
                Scoped<IAccountController> accountScope = _accountsModule.GetAccountScope(authEmail);
                if (accountScope is { IsValid: true })
                {
                    // EmulatorState.AndroidAccounts is incorrect until the user data is refreshed.
                    // This action re-creates the system user to ensure EmulatorState.AndroidAccounts is accurate.
                    _androidUsersModule.RecreateAndroidUserScope(
                        AndroidUsersConstants.SystemUserToken,
                        accountScope,
                        authEmail);
                }
            }
            // Runs whether or not a system user was recreated above.
            _androidUsersModule.CleanUpUnlinkedAndroidUsers();
        }

        /// <summary>
        /// Both loops run for the module's lifetime; the returned task completes when both finish,
        /// or as soon as either one faults.
        /// </summary>
        private Task OperateModuleAsync(CancellationToken ct) =>
            Tasks.WhenAllCompletedOrAnyFaulted(
                WaitForOnboardedAccountToLaunchAndShowEmulatorAsync(),
                ObserveDevSignInStateToForceSignOutAsync());

        /// <summary>
        /// True only for a running emulator, exactly one auth account, and that account's email
        /// listed in the system user, e.g. Running with account a@x and system emails [a@x] gives
        /// true.
        /// </summary>
        private static bool CanShowEmulator(DevSignInState devSignInState)
        {
            // Only a running emulator carries system-user account data. Any other case
            // means the emulator cannot be shown yet.
            if (devSignInState.EmulatorStatusCase != EmulatorState.StatusOneofCase.Running)
            {
                return false;
            }
            AccountsState.Types.Account authAccount = GetSingleAccountOrNull(devSignInState.AuthAccounts);
            if (authAccount == null)
            {
                return false;
            }
            // A comparison with no match, including an empty system-user list, yields false.
            return devSignInState.EmailsInSystemUser.Any(email => email == authAccount.Email);
        }

        private async Task ObserveDevSignInStateToForceSignOutAsync()
        {
            // Pairs each state with the one before it; prevState is null for the first item, so
            // that item can never trigger a forced sign-out.
            await foreach (var (prevState, currState) in
                _devSignInState.AllChangesAsync(ModuleShutdownToken))
            {
                if (currState.EmulatorStatusCase != EmulatorState.StatusOneofCase.Running)
                {
                    continue;
                }
                AccountsState.Types.Account authAccount = GetSingleAccountOrNull(currState.AuthAccounts);
                if (authAccount == null)
                {
                    continue;
                }
                // The account was removed from the emulator, sign out and sign in again.
                if (currState.EmailsInSystemUser.All(email => email != authAccount.Email)
                    && prevState?.EmailsInSystemUser.Any(email => email == authAccount.Email) == true)
                {
                    // Removes the old account, starts a new sign-in that is marked onboarded, then
                    // reruns the launch-and-show loop so the new account gets a system user and a
                    // visible window.
                    SignOut(authAccount.Email);
                    StartSignInFlowAndCompleteOnboarding();
                    _ = BackgroundOperations.Add(WaitForOnboardedAccountToLaunchAndShowEmulatorAsync());
                }
            }
        }

        /// <summary>
        /// Returns the only element, or null when the collection is empty.
        /// </summary>
        private static AccountsState.Types.Account GetSingleAccountOrNull(ICollection<AccountsState.Types.Account> authAccounts)
        {
            try
            {
                // SingleOrDefault throws InvalidOperationException for two or more elements, which
                // is caught below and turned into null.
                return authAccounts.SingleOrDefault();
            }
            catch (InvalidOperationException)
            {
                _log.Error($"Detected multiple accounts in the emulator. This should not happen.");
            }
            return null;
        }

        /// <summary>
        /// Launches the emulator and sign in an account automatically.
        /// </summary>
        public void LaunchEmulatorWithSignIn()
        {
            // Fire-and-forget, and it runs only while the module scope is active, so calls made
            // before activation wait for it.
            _ = WhenActive(_moduleScope).AsyncCall(LaunchEmulatorWithSignInScopedAsync);
        }

        private async Task LaunchEmulatorWithSignInScopedAsync(CancellationToken ct)
        {
            string authEmail = await GetEmailSignedInOrNullAsync(ct);
            // GetEmailSignedInOrNullAsync returns null for no accounts; null or empty is mapped
            // straight to an invalidated scope rather than looked up.
            Scoped<IAccountController> accountScope = string.IsNullOrEmpty(authEmail)
                ? Scoped<IAccountController>.Invalidated
                : _accountsModule.GetAccountScope(authEmail);
            // There should be only one account. If there is no account or somehow account is removed, ensure the scope
            // is removed and a new account signs in.
            if (accountScope.IsInvalidated)
            {
                // This path returns without queuing the launch loop; the long-running loop started
                // by OperateModuleAsync is left to react to the new account.
                StartSignInFlowAndCompleteOnboarding();
                return;
            }
            // It is possible that the account is authenticated but is not onboarded yet (launching the dev emulator
            // might be closed before the user completes the onboarding). Reset the account in this case.
            WhenActive(accountScope).BlockingCall(accountController =>
            {
                // A stale account is replaced by removing it and starting a new sign-in flow, all
                // inside the blocking call on the old account's scope.
                if (!accountController.IsAuthenticated || !accountController.IsOnboarded)
                {
                    accountController.Remove(SignOutReason.UserInitiated);
                    StartSignInFlowAndCompleteOnboarding();
                }
            });
            // Queued after every non-returning path, whether the existing account was kept or
            // replaced.
            _ = BackgroundOperations.Add(WaitForOnboardedAccountToLaunchAndShowEmulatorAsync());
        }

        /// <summary>
        /// Signs out the current user and signs in a new one.
        /// </summary>
        public void SignOutAndSignIn()
        {
            // Fire-and-forget, and unlike LaunchEmulatorWithSignIn it does not wait for the module
            // scope to be active.
            _ = SignOutAndSignInAsync();
        }

        private async Task SignOutAndSignInAsync()
        {
            // A null email from the lookup is handled inside SignOut, which only logs a warning,
            // so the new sign-in flow still starts.
            SignOut(await GetEmailSignedInOrNullAsync(ModuleShutdownToken));
            StartSignInFlowAndCompleteOnboarding();
        }

        private void SignOut(string email)
        {
            if (string.IsNullOrEmpty(email))
            {
                _log.Warn($"Attempt to sign out an empty email.");
                return;
            }
            // The remove runs only if the account scope is active; an invalidated scope makes the
            // blocking call do nothing useful.
            Scoped<IAccountController> accountScope = _accountsModule.GetAccountScope(email);
            WhenActive(accountScope).BlockingCall(accountController =>
            {
                accountController.Remove(SignOutReason.UserInitiated);
            });
        }

        private void StartSignInFlowAndCompleteOnboarding()
        {
            // Starts adding an account and immediately marks it onboarded, so the
            // onboarded-account checks in the loops can pass without any launcher onboarding UI.
            Scoped<IAccountController> accountScope = _accountsModule.StartAddAccountFlow(
                out Uri authorizationCodeUri);
            WhenActive(accountScope).BlockingCall(accountController =>
            {
                // no need to navigate to onboarding and complete onboarding flow using launcher UI
                accountController.SetOnboarded();
            });
        }

        /// <summary>
        /// Gets an IDevSignInController for use by the UI.
        /// </summary>
        /// <returns>The DevSignInController being Module exposed to the UI.</returns>
        public IDevSignInController GetController()
        {
            // The module itself implements the controller interface handed to the UI.
            return this;
        }

        Task<bool> IDevSignInModuleTestInterface.WaitUntilIdleAsync()
        {
            // Requires that the observable was built in InitializeModuleAsync, and that its
            // concrete type implements the test interface, or the cast fails.
            return ((IAsyncObservableTestInterface<DevSignInState>)_devSignInState).WaitUntilIdleAsync();
        }

        Task IDevSignInModuleTestInterface.WaitForActivationAsync()
        {
            // Lets tests wait until the emulator controller scope has activated the module scope.
            return _moduleScope.WaitForActivationAsync();
        }

        /// <summary>
        /// Two sequential phases over the state stream: the first waits for a usable account and
        /// prepares the emulator and system user, and the second waits until the emulator can be
        /// shown.
        /// </summary>
        private async Task WaitForOnboardedAccountToLaunchAndShowEmulatorAsync()
        {
            await foreach (DevSignInState state in _devSignInState.AllChangesAsync(ModuleShutdownToken))
            {
                AccountsState.Types.Account authAccount = GetSingleAccountOrNull(state.AuthAccounts);
                // Skips states with zero or several accounts, a non-onboarded account, or a null
                // email.
                if (authAccount is not { IsOnboarded: true } || authAccount.Email is not { } authEmail)
                {
                    continue;
                }
                // Launch is requested only for NotRunning; any other status leaves the emulator as
                // it is and moves on.
                if (state.EmulatorStatusCase == EmulatorState.StatusOneofCase.NotRunning)
                {
                    _ = BackgroundOperations.Add(LaunchEmulatorAndSetPreferredMouseModeAsync());
                }
                // A system user is created only when none exists; Item2 of the returned pair is
                // the Android user scope.
                if (_androidUsersModule.GetAndroidUserController(AndroidUsersConstants.SystemUserToken).IsInvalidated)
                {
                    Scoped<IAndroidUserController> androidUserScope = _androidUsersModule.CreateAndroidUser(
                        _accountsModule.GetAccountScope(authEmail), authEmail).Item2;
                    TriggerEnsureAndroidUserReady(androidUserScope);
                }
                // Phase one stops after its first qualifying state, even if the launch or user
                // creation is still running in the background.
                break;
            }

            await foreach (DevSignInState state in _devSignInState.AllChangesAsync(ModuleShutdownToken))
            {
                if (!CanShowEmulator(state))
                {
                    continue;
                }
                // When the window is already visible nothing needs doing, so the loop ends without
                // a show request.
                if (state.IsEmulatorWindowVisible)
                {
                    break;
                }
                _ = BackgroundOperations.Add(ShowEmulatorAsync());
                break;
            }
        }

        /// <summary>
        /// Triggers EnsureAndroidUserReady() to prepare the system user for use. This method is always called after the
        /// user signs in in DevSignInModule.
        /// Usually, the LauncherApplication calls EnsureAndroidUserReady() to prepare the user for use. However, the
        /// LauncherApplication does not trigger during the initial onboarding flow.
        /// </summary>
        /// <param name="androidUserScope">The scope of the android user.</param>
        private void TriggerEnsureAndroidUserReady(Scoped<IAndroidUserController> androidUserScope)
        {
            // Blocks until the Android user controller is active, then asks it to prepare the
            // user.
            WhenActive(androidUserScope).BlockingCall(c => c.EnsureAndroidUserReady());
        }

        /// <summary>
        /// Launches the emulator and set the preferred mouse mode if specified. Launching the emulator will be blocked
        /// by setting the preferred mouse mode. Hence, launching and setting the preferred mouse mode is done in the
        /// same action.
        /// </summary>
        private async Task LaunchEmulatorAndSetPreferredMouseModeAsync()
        {
            try
            {
                _log.Info($"Launching emulator");
                // Starts the emulator hidden, leaving it to ShowEmulatorAsync to show the window
                // once the system user holds the account.
                bool success = await WhenActive(_emulatorModuleRef.Controller).AsyncReturn((c, _) => c.StartEmulatorAsync(show: false));
                // A false result ends the method and skips mouse-mode setup; an exception is
                // logged and execution continues into the mouse-mode steps.
                if (!success)
                {
                    _log.Error($"Failed to launch emulator");
                    return;
                }
            }
            catch (Exception)
            {
                _log.Error($"Failed to launch emulator");
            }

            // An unspecified setting is saved as TouchScreen, so the check below returns early
            // without sending a request.
            if (_runtimeSettingsModule.MouseInputMode == MouseInputMode.Unspecified)
            {
                _runtimeSettingsModule.MouseInputMode = MouseInputMode.TouchScreen;
            }
            if (_runtimeSettingsModule.MouseInputMode == MouseInputMode.TouchScreen)
            {
                _log.Info($"Emulator initialized with Touchscreen mouse mode.");
                return;
            }
            // Reached only for a mode other than Unspecified or TouchScreen, which is sent to the
            // emulator surface.
            SetMouseInputModeRequest preferredMouseModeRequest = new SetMouseInputModeRequest
            {
                MouseInputMode = _runtimeSettingsModule.MouseInputMode,
            };
            try
            {
                if (!await DoActionOnEmulatorSurfaceRequestsControllerAsync(
                    c => c.SetMouseInputModeAsync(preferredMouseModeRequest, ModuleShutdownToken)))
                {
                    _log.Debug($"Failed to initialize mouse input mode.", $"Default mouse mode is Touchscreen mode");
                    // When the request reports failure, the stored setting reverts to TouchScreen
                    // so it matches the emulator default; a thrown exception instead keeps the
                    // stored mode.
                    _runtimeSettingsModule.MouseInputMode = MouseInputMode.TouchScreen;
                    return;
                }
                _log.Info($"Emulator initialized with {_runtimeSettingsModule.MouseInputMode}.");
            }
            catch (Exception)
            {
                _log.Error(
                    $"Failed to initialize mouse input mode.",
                    $"Default mouse mode is Touchscreen mode");
            }
        }

        private async Task ShowEmulatorAsync()
        {
            try
            {
                KiwiVmDisplayState.Types.DisplayRatio displayRatio = _runtimeSettingsModule.DisplayRatio;
                if (displayRatio == KiwiVmDisplayState.Types.DisplayRatio.Unspecified)
                {
                    // Defaults to 16:9 when no ratio is stored; the value is not written back to
                    // settings.
                    displayRatio = KiwiVmDisplayState.Types.DisplayRatio.Ratio16By9;
                }
                // Display size comes from the chosen ratio at 1080p and is used both to set the
                // Android display and as the window's guest size.
                AndroidDisplay androidDisplay = new(displayRatio.ToKiwiDisplayRatio(), AndroidDisplay.Resolution.FullHD1080p);
                _log.Info(
                    $"Showing emulator with aspect ratio {displayRatio}");
                // The display size is applied before the window is shown; the boolean results of
                // both requests are ignored.
                await DoActionOnEmulatorSurfaceRequestsControllerAsync(
                    c => c.SetAndroidDisplayAsync(new SetAndroidDisplayRequest
                    {
                        DisplaySettings = new AndroidDisplaySettings
                        {
                            DisplaySize = androidDisplay.DisplaySize,
                        },
                    }));
                await DoActionOnEmulatorSurfaceRequestsControllerAsync(
                    c => c.ShowWindowAsync(new ShowWindowRequest
                    {
                        VmWindowMode = WindowState.Types.Mode.Maximized,
                        DisplayRatio = displayRatio.ToKiwiDisplayRatio(),
                        GuestDisplaySize = androidDisplay.DisplaySize,
                        AppTitle = _battlestarEnvironment.ApplicationNameWithSuffix,
                        SidebarState = new SidebarState
                        {
                            SidebarVisibility = SidebarState.Types.SidebarVisibility.Visible,
                        },
                    }));
            }
            catch (Exception e)
            {
                // Failures are logged at info level and not rethrown, so the background operation
                // ends quietly.
                _log.Info($"failed to show emulator window: {e:full}");
            }
        }

        private async Task<string> GetEmailSignedInOrNullAsync(CancellationToken ct)
        {
            AccountsState accountsState = await _accountsModule.AccountsState.GetCurrentStateAsync(ct);
            // Uses the first key of the accounts map as the email, or null when there are no
            // accounts.
            return accountsState.Accounts.Keys.FirstOrDefault();
        }

        /// <summary>
        /// It will block until any ongoing emulator surface request is completed.
        /// </summary>
        /// <param name="action">The action to do in the surface request controller of the emulator.</param>
        /// <returns>A task on whether the action succeeded.</returns>
        private async Task<bool> DoActionOnEmulatorSurfaceRequestsControllerAsync(
            Func<IEmulatorSurfaceRequestsController, Task<bool>> action)
        {
            // Waits for the emulator-ready scope, then for its surface requests controller, and
            // returns the action's result from the inner scope.
            return await WhenActive(_emulatorController.GetEmulatorReadyScope())
                .AsyncReturn(async (emulatorReadyController, _) =>
                {
                    return await WhenActive(emulatorReadyController.GetSurfaceRequestsController())
                        .AsyncReturn((emulatorSurfaceRequestsController, _) =>
                            action(emulatorSurfaceRequestsController));
                });
        }

        private DevSignInState MergeAccountsAndEmulatorState(
            AccountsState accountsState, EmulatorState emulatorState)
        {
            // Any missing link in the chain (no system user, no Android accounts) gives null,
            // which is replaced with an empty list below.
            List<string> emailsInSystemUser =
                emulatorState.SystemAndroidUserState()?.AndroidAccounts?.Accounts.Select(a => a.AccountEmail).ToList();
            ICollection<AccountsState.Types.Account> authAccounts = accountsState.Accounts.Values;
            EmulatorState.StatusOneofCase emulatorStatusCase = emulatorState.StatusCase;
            // Visible only when the window state and window both exist and report visible; a
            // missing window counts as hidden.
            bool isEmulatorWindowVisible = emulatorState.WindowState?.Window?.IsVisible() == true;
            return new DevSignInState(
                authAccounts,
                emailsInSystemUser ?? [],
                emulatorStatusCase,
                isEmulatorWindowVisible);
        }

        /// <summary>
        /// Immutable snapshot consumed by both loops and by CanShowEmulator.
        /// </summary>
        private record DevSignInState(
            ICollection<AccountsState.Types.Account> AuthAccounts,
            ICollection<string> EmailsInSystemUser,
            EmulatorState.StatusOneofCase EmulatorStatusCase,
            bool IsEmulatorWindowVisible);
    }
}

/*
 * Launches an allow-listed app headlessly under a temporary system Android user and ties that
 * user's lifetime to the app session. A launch creates the system user scope, waits for it to
 * become active and starts the app through the app session module. On success it hands the user to
 * a background task that removes the user once the session scope is invalidated. The local
 * launchedUserController tracks who owns the user at each step, so the failure paths remove it.
 */
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Service.AppSession;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Service.AndroidUsers.API;

namespace Google.Hpe.Service.Client
{
    /// <summary>
    /// Implementation of ISystemAppLauncher.
    /// </summary>
    public class SystemAppLauncher : ScopeHosted, ISystemAppLauncher
    {
        private static readonly Play.Games.Logging.Logger _log = Play.Games.Logging.Logger.ForEnclosingType();
        private readonly IAndroidUsersModule _androidUsersModule;
        private readonly IAppSessionModule _appSessionModule;
        private readonly AndroidGameLibraryUtils _androidGameLibraryUtils;

        public SystemAppLauncher(
            IAndroidUsersModule androidUsersModule,
            IAppSessionModule appSessionModule,
            AndroidGameLibraryUtils androidGameLibraryUtils)
            : base()
        {
            _androidUsersModule = Require.NotNull(androidUsersModule);
            _appSessionModule = Require.NotNull(appSessionModule);
            _androidGameLibraryUtils = Require.NotNull(androidGameLibraryUtils);
        }

        /// <inheritdoc/>
        public async Task<bool> LaunchSystemAppAsync(LaunchGameRequest request, Accounts.IAccountController accountController = null)
        {
            Require.NotNull(request);

            // Packages outside the allowlist are refused with false before any system user is
            // created.
            if (!_androidGameLibraryUtils.LaunchableSystemAppAllowList.Contains(request.PackageName))
            {
                _log.Warn($"Package {request.PackageName} is not in the system user launch allowlist.");
                return false;
            }

            // Force a headless launch on the system user.
            request.VmWindowMode = WindowState.Types.Mode.Background;

            // Preserve the existing session if it's already running.
            request.PreserveIfAlreadyRunning = true;

            Scoped<IAndroidUserController> systemUserController = _androidUsersModule.CreateHeadlessSystemUserScope(accountController);
            // Holds the user while this method is responsible for removing it; it becomes null
            // once removal is done or handed to the background task.
            IAndroidUserController launchedUserController = null;
            try
            {
                return await WhenActive(systemUserController).AsyncReturn(async (systemUserController, cancellationToken) =>
                {
                    launchedUserController = systemUserController;
                    if (!await _appSessionModule.Controller.LaunchAsync(request, systemUserController))
                    {
                        // Cleared before Remove so the catch blocks do not remove the same user a
                        // second time if Remove throws.
                        launchedUserController = null;
                        systemUserController.Remove();
                        return false;
                    }

                    // The key combines the request with this system user's token, so it names the
                    // session just launched for this user.
                    AppSessionKey key = request.ToAppSessionKey(systemUserController.Token);
                    // Added to this host's background operations; cleanup runs after the session
                    // ends, not before this method returns.
                    BackgroundOperations.Add(WaitForSessionInvalidationAndCleanupAsync(_appSessionModule.GetAppSessionScope(key), systemUserController));
                    launchedUserController = null;
                    return true;
                });
            }
            catch (ScopeInvalidatedException e)
            {
                // An invalidated user scope is reported as false, while any other exception is
                // rethrown after the same cleanup.
                launchedUserController?.Remove();
                _log.Warn($"Failed to launch system app {request.PackageName}: user scope invalidated: {e}");
                return false;
            }
            catch
            {
                launchedUserController?.Remove();
                throw;
            }
        }

        private static async Task WaitForSessionInvalidationAndCleanupAsync(
            Scoped<IAppSessionScope> appSessionScope,
            IAndroidUserController systemUserController)
        {
            try
            {
                // With no session scope the wait is skipped, and the finally block removes the
                // user at once.
                if (appSessionScope != null)
                {
                    await appSessionScope.WaitForInvalidationAsync();
                }
            }
            finally
            {
                systemUserController.Remove();
            }
        }
    }
}

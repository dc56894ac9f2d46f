using System;
using System.Linq;
using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Utils;
using Google.Play.Games.DIUtils;
using Google.Play.Games.Logging;

namespace Google.Hpe.Service.KiwiEmulator
{
    /// <summary>
    /// Class to evaluate whether an app is installed if the package name is supplied by querying App Library.
    /// </summary>
    public class IsAppInstalledEvaluator
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        /// <summary>
        /// Resolved on each call, so the state read is the current one.
        /// </summary>
        private readonly IResolvable<IAppLibraryModule> _resolvableAppLibraryModule;

        /// <summary>
        /// Constructor that sets Resolvable for App Library module
        /// </summary>
        /// <param name="resolvableAppLibraryModule">The App Library Module Resolvable</param>
        public IsAppInstalledEvaluator(IResolvable<IAppLibraryModule> resolvableAppLibraryModule)
        {
            _resolvableAppLibraryModule = Require.NotNull(resolvableAppLibraryModule);
        }

        /// <summary>
        /// Event called when evaluating an IsAppInstalled operator
        /// </summary>
        /// <param name="packageName">Package to check installation</param>
        /// <returns>Is app installed</returns>
        public bool IsAppInstalled(string packageName)
        {
            // A null or empty name answers false without resolving the module.
            if (string.IsNullOrEmpty(packageName))
            {
                return false;
            }

            try
            {
                // Every failure, whether the module is not ready or resolving it throws, is
                // reported as not installed, so callers can never tell "absent" from "unknown".
                if (!_resolvableAppLibraryModule.Resolve().ObservableAppLibraryModuleState.TryGetCurrentState(out var state))
                {
                    _log.Warn($"AppLibraryModule not ready, considering {packageName} not installed");
                    return false;
                }
                // Every library is searched, so a package present in more than one library counts
                // once any of its entries is user-installed.
                var allApps = state.AndroidGameLibraries.Values
                    .SelectMany(library => library.AndroidGames.Values);
                // Package names must match exactly, with no case folding; a matching entry that is
                // not user-installed does not count.
                return allApps.Any(singleApp => singleApp.PackageName == packageName && singleApp.IsUserInstalled());
            }
            catch (Exception ex)
            {
                _log.Error($"Failed to resolve AppLibraryModule state: {ex:full}");
                return false;
            }
        }
    }
}

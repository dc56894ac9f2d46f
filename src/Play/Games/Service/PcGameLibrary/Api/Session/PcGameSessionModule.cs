using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.Util;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;

namespace Google.Play.Games.Service.PcGameLibrary.Api.Session
{
    /// <summary>
    /// Starts PC games as processes of their own, from their executable and in its folder, and
    /// raises <see cref="AppLaunched"/> for each one started.
    /// </summary>
    public sealed class PcGameSessionModule : Module<Visible>, IPcGameSessionModule
    {
        /// <summary>ERROR_CANCELLED: the user declined the elevation prompt.</summary>
        private const int ErrorCancelled = 1223;

        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly IProcessUtil _processUtil;

        public PcGameSessionModule(IProcessUtil processUtil)
        {
            _processUtil = Require.NotNull(processUtil);
        }

        public event EventHandler<string>? AppLaunched;

        /// <summary>
        /// A legacy game is started without a session token, so the account only names whose
        /// launch it is.
        /// </summary>
        public Task<LaunchGameResult> LaunchLegacyGameAsync(
            IPcGameSessionModule.GameLauncherDetails gameLauncherDetails,
            bool requiresElevation,
            LaunchGameRequest request,
            Scoped<IAccountController> accountScope)
        {
            var packageName = request.PackageName;
            var startInfo = new ProcessStartInfo(gameLauncherDetails.ExecutablePath, gameLauncherDetails.Arguments)
            {
                // The shell is needed for the elevation verb; games load their files relative to
                // their own folder.
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(gameLauncherDetails.ExecutablePath) ?? "",
            };
            if (requiresElevation)
            {
                startInfo.Verb = "runas";
            }

            try
            {
                using var process = _processUtil.StartWithFocus(startInfo, out _);
                if (process == null)
                {
                    _log.Warn($"No process was started for {packageName}.");
                    return Task.FromResult(LaunchGameResult.LaunchFailure);
                }
            }
            catch (Win32Exception e) when (e.NativeErrorCode == ErrorCancelled)
            {
                _log.Info($"Elevation of {packageName} was declined.");
                return Task.FromResult(LaunchGameResult.LaunchWasNotAttempted);
            }
            catch (Exception e) when (e is Win32Exception or InvalidOperationException or FileNotFoundException)
            {
                _log.Warn($"Failed to start {packageName}: {e}");
                return Task.FromResult(LaunchGameResult.LaunchFailure);
            }

            _log.Info($"Launched {packageName}.");
            AppLaunched?.Invoke(this, packageName);
            return Task.FromResult(LaunchGameResult.Success);
        }
    }
}

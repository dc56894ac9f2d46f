/*
 * Checks the user's local app-data folder at launch. It records an attempt event, asks
 * UserAppDataDirectoryUtils to set the folder's user-specific permissions, then records an event
 * matching the outcome. Success yields true; any other outcome is logged as an error with the path
 * and yields false.
 */
using Google.Hpe.Service.Util;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.Recorder.API;

namespace Google.Hpe.Service.Launch
{
    public class UserAppDataDirectoryChecker
    {
        public UserAppDataDirectoryChecker(IBattlestarEnvironment battlestarEnvironment,
            IRecorderModule recorderModule)
        {
            _battlestarEnvironment = battlestarEnvironment;
            _recorderModule = recorderModule;
        }

        public bool Check()
        {
            var path = _battlestarEnvironment.LocalAppDataDir;

            _recorderModule.GlobalRecorderLogger.LogInstantEvent(BattlestarEventCode.LaunchAppDataFolderCheckAttempt);

            var result = UserAppDataDirectoryUtils.SetUserSpecificAppDataFolderPermissions(path);
            // A result matching none of these cases records no outcome event, but it is still
            // treated as a failure by the check below.
            switch (result)
            {
                case UserAppDataDirectoryUtils.PermissionCheckResult.Success:
                    _recorderModule.GlobalRecorderLogger.LogInstantEvent(BattlestarEventCode
                        .LaunchAppDataFolderCheckSuccess);
                    break;
                case UserAppDataDirectoryUtils.PermissionCheckResult.NoAccess:
                    _recorderModule.GlobalRecorderLogger.LogInstantEvent(BattlestarEventCode
                        .LaunchAppDataFolderCheckNoAccess);
                    break;
                case UserAppDataDirectoryUtils.PermissionCheckResult.NoSparseSupport:
                    _recorderModule.GlobalRecorderLogger.LogInstantEvent(BattlestarEventCode
                        .LaunchAppDataFolderCheckNoSparseSupport);
                    break;
            }

            // NoAccess and NoSparseSupport both end here, so callers see only true or false, while
            // the distinction survives in the recorded events.
            if (result != UserAppDataDirectoryUtils.PermissionCheckResult.Success) {
                _log.Error("Failed to set permissions for the user-specific app data folder",
                    $"'{path}'.");
                return false;
            }

            return true;
        }

        private readonly IBattlestarEnvironment _battlestarEnvironment;
        private readonly IRecorderModule _recorderModule;
        private static readonly Logger _log = Logger.ForEnclosingType();
    }
}

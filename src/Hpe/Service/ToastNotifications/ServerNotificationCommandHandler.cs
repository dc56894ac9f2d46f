/*
 * Launch command handler that, when an unlock launch arrives while the stage manager reports
 * background mode, starts server-notification background work and reports the arguments as handled
 * under Miscellaneous; in any other case it claims no parts.
 */
using Google.Hpe.Scoping;
using Google.Hpe.Service.Launch;
using Google.Hpe.Utils;
using Google.Play.Games.DIUtils;
using Google.Play.Games.Logging;

namespace Google.Hpe.Service.ToastNotifications
{
    public class ServerNotificationCommandHandler : CommandHandler
    {
        private readonly IResolvable<IServerNotificationModule> _resolvableServerNotificationModule;

        public ServerNotificationCommandHandler(IResolvable<IServerNotificationModule> resolvableServerNotificationModule)
             : base(CommandPrecedence.Normal)
        {
            _resolvableServerNotificationModule = Require.NotNull(resolvableServerNotificationModule);
        }

        public override HandledLaunchArgsParts HandleCommand(LaunchArgs launchArgs, HandledLaunchArgsParts handledParts, IStageManager stageManager)
        {
            if (launchArgs.IsUnlock && stageManager.IsBackground())
            {
                _log.Info($"IsUnlock flag received while in background mode,", " triggering server notification background work.");
                // The returned work is not awaited, so HandleCommand returns before it finishes,
                // and its outcome does not reach this caller.
                _resolvableServerNotificationModule.Resolve().StartBackgroundWorkAsync();
                return HandledLaunchArgsParts.Miscellaneous;
            }
            else
            {
                return HandledLaunchArgsParts.None;
            }
        }

        private static readonly Logger _log = Logger.ForEnclosingType();
    }
}

/*
 * Acts as a last-resort handler for foreground launches where no part of the arguments was
 * reported handled. It shows the stage, stops there for quiet launches, and otherwise starts the
 * client without awaiting it.
 */
using Google.Hpe.Service.Launch;
using Google.Hpe.Utils;
using Google.Play.Games.DIUtils;
using Google.Play.Games.Logging;

namespace Google.Hpe.Service.Client
{
    public class ClientFallbackCommandHandler : CommandHandler
    {
        private readonly IResolvable<IClientModule> _clientModule;

        public ClientFallbackCommandHandler(IResolvable<IClientModule> clientModule)
            : base(CommandPrecedence.Fallback)
        {
            _clientModule = clientModule.RequireNotNull();
        }

        public override HandledLaunchArgsParts HandleCommand(
            LaunchArgs launchArgs,
            HandledLaunchArgsParts handledParts,
            IStageManager stageManager)
        {
            // Any nonzero flag in handledParts, such as ProtocolUrl from the deep link handler,
            // makes this handler step aside.
            if (launchArgs.IsBackground || handledParts != 0)
            {
                return HandledLaunchArgsParts.None;
            }

            stageManager.EnsureVisible();

            // A quiet launch only shows the stage and reports Miscellaneous.
            if (launchArgs.IsQuiet)
            {
                return HandledLaunchArgsParts.Miscellaneous;
            }

            _log.Info("Starting client as fallback for given command line");
            // The start task is discarded, so this returns before the client has started.
            _ = _clientModule.Resolve().StartClientAsync(isUserRequested: true);

            return HandledLaunchArgsParts.ProtocolUrl;
        }

        private static readonly Logger _log = Logger.ForEnclosingType();
    }
}

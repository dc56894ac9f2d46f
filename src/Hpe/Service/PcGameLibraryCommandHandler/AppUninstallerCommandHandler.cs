using System;
using System.Web;
using Google.Hpe.Service.Client;
using Google.Hpe.Service.Launch;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Service.PcGameLibrary.Api;
using DIUtils = Google.Play.Games.DIUtils;

namespace Google.Hpe.Service.PcGameLibraryCommandHandler {
    public class AppUninstallerCommandHandler : CommandHandler {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly DIUtils.IResolvable<IPcGameLibraryModule> _pcGameLibraryModule;
        private readonly DIUtils.IResolvable<IClientModule> _clientModule;

        public AppUninstallerCommandHandler(
            DIUtils.IResolvable<IPcGameLibraryModule> pcGameLibraryModule,
            DIUtils.IResolvable<IClientModule> clientModule)
            : base(CommandPrecedence.Normal) {
            this._pcGameLibraryModule = Require.NotNull(pcGameLibraryModule);
            this._clientModule = Require.NotNull(clientModule);
        }

        public override HandledLaunchArgsParts HandleCommand(
            LaunchArgs launchArgs,
            HandledLaunchArgsParts handledParts,
            IStageManager stageManager) {
            var protocolUrl = launchArgs.ProtocolUrl;
            if (protocolUrl is null || protocolUrl.Host != "uninstall") {
                // Not our deep link
                return HandledLaunchArgsParts.None;
            }

            var id = HttpUtility.ParseQueryString(protocolUrl.Query).Get("id")?.Trim();
            if (id is null || id == "") {
                // Malformed URL - missing required query parameters
                return HandledLaunchArgsParts.None;
            }

            _log.Info($"Received request to uninstall {id}");
            _ = this._pcGameLibraryModule.Resolve().UninstallGameAsync(id);

            stageManager.EnsureVisible();
            _ = this._clientModule.Resolve().OpenDeepLinkAsync($"googleplaygames://deeplink/details?id={Uri.EscapeDataString(id)}");

            return HandledLaunchArgsParts.ProtocolUrl;
        }
    }
}

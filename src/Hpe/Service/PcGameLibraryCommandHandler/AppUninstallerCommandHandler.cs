/*
 * Handles launch arguments whose protocol URL has the host "uninstall". It reads the trimmed id
 * query value, starts the uninstall, brings the stage to the front and opens that game's details
 * page. Neither task is awaited, so HandleCommand returns at once and reports the protocol URL as
 * handled. A missing URL, another host or a blank id yields None, leaving the arguments to other
 * handlers. Modules are resolved only when a matching command arrives.
 */
using System;
using System.Threading.Tasks;
using System.Web;
using Google.Hpe.Service.Client;
using Google.Hpe.Service.Instances;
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
        private readonly DIUtils.IResolvable<IInstancesModule> _instancesModule;

        public AppUninstallerCommandHandler(
            DIUtils.IResolvable<IPcGameLibraryModule> pcGameLibraryModule,
            DIUtils.IResolvable<IClientModule> clientModule,
            DIUtils.IResolvable<IInstancesModule> instancesModule)
            : base(CommandPrecedence.Normal) {
            this._pcGameLibraryModule = Require.NotNull(pcGameLibraryModule);
            this._clientModule = Require.NotNull(clientModule);
            this._instancesModule = Require.NotNull(instancesModule);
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

            // The query is URL-decoded and trimmed, so "?id=%20abc%20" gives "abc"; an absent id
            // stays null through the ?. operator.
            var id = HttpUtility.ParseQueryString(protocolUrl.Query).Get("id")?.Trim();
            if (id is null || id == "") {
                // Malformed URL - missing required query parameters
                return HandledLaunchArgsParts.None;
            }

            _log.Info($"Received request to uninstall {id}");
            _ = UninstallGameAsync(id);

            stageManager.EnsureVisible();
            // The id was decoded during parsing, so it is escaped again before it is put back into
            // the details link.
            _ = this._clientModule.Resolve().OpenDeepLinkAsync($"googleplaygames://deeplink/details?id={Uri.EscapeDataString(id)}");

            return HandledLaunchArgsParts.ProtocolUrl;
        }

        /// <summary>
        /// Uninstalls once the PC game libraries it reads are loaded and the instances have recreated theirs (a link
        /// that starts the program comes before both).
        /// </summary>
        private async Task<bool> UninstallGameAsync(string id) {
            await this._instancesModule.Resolve().Controller.WaitForActivationAsync();
            return await this._pcGameLibraryModule.Resolve().UninstallGameAsync(id);
        }
    }
}

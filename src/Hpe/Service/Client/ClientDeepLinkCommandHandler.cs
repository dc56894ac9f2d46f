/*
 * Handles launches whose protocol URL has the host "deeplink". It makes the stage visible and
 * hands the full URL to the client module to open without waiting for it. It then parses the same
 * URL to save install-intent attributes in the app library and to record an instant event. It
 * reports the protocol URL as handled, or nothing when the URL is absent or has another host.
 */
using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Service.Launch;
using Google.Hpe.Utils;
using Google.Play.Games.DIUtils;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.Recorder.API;
using Google.Play.Games.Service.Util;

namespace Google.Hpe.Service.Client
{
    public class ClientDeepLinkCommandHandler : CommandHandler
    {
        private readonly IRecorderModule _recorderModule;
        private readonly IResolvable<IClientModule> _clientModule;
        private readonly IResolvable<IAppLibraryModule> _appLibraryModule;

        public ClientDeepLinkCommandHandler(
            IRecorderModule recorderModule,
            IResolvable<IClientModule> clientModule,
            IResolvable<IAppLibraryModule> appLibraryModule)
            : base(CommandPrecedence.Normal)
        {
            _recorderModule = recorderModule.RequireNotNull();
            _clientModule = clientModule.RequireNotNull();
            _appLibraryModule = appLibraryModule.RequireNotNull();
        }

        public override HandledLaunchArgsParts HandleCommand(
            LaunchArgs launchArgs,
            HandledLaunchArgsParts handledParts,
            IStageManager stageManager)
        {
            var protocolUrl = launchArgs.ProtocolUrl;
            // A null URL or any other host returns None, which leaves the protocol URL unclaimed
            // for other handlers.
            if (protocolUrl is null || protocolUrl.Host != "deeplink")
            {
                return HandledLaunchArgsParts.None;
            }

            var deepLink = protocolUrl.ToString();

            _log.Info($"Opening deep link in client");
            stageManager.EnsureVisible();
            // The returned task is discarded, so saving and logging below run without waiting for
            // the client to finish opening, and failures in opening never reach this method.
            _ = _clientModule.Resolve().OpenDeepLinkAsync(deepLink);

            // This runs after the open request, so a link that fails to parse is still opened and
            // still reported as handled.
            SaveAndLogDeepLink(deepLink);

            return HandledLaunchArgsParts.ProtocolUrl;
        }

        private void SaveAndLogDeepLink(string deeplinkString)
        {
            var deeplink = DeepLinkUtil.ParseDeepLinkFromUrl(deeplinkString);
            // An unparseable link is neither saved nor logged.
            if (deeplink == null)
            {
                return;
            }

            // An empty referrer is saved as null, while the event below records the referrer
            // exactly as parsed, including an empty string.
            _appLibraryModule.Resolve().SaveInstallIntentAttributes(deeplink.PackageName,
                deeplink.Referrer == "" ? null : deeplink.Referrer, deeplinkString);
            _recorderModule.GlobalRecorderLogger.LogInstantEvent(
                BattlestarEventCode.ClientDeepLinkIntentReceived,
                new RecordDetails
                {
                    PackageDetails = new PackageDetails
                    {
                        PackageName = deeplink.PackageName
                    },
                    DeepLinkDetails = new DeepLinkDetails
                    {
                        Referrer = deeplink.Referrer,
                        DocumentReferrer = deeplink.DocumentReferrer,
                        SourcePath = deeplink.SourcePath,
                        InstallIntentContained = deeplink.InstallationIntentContained,
                        Url = deeplinkString
                    }
                });
        }

        private static readonly Logger _log = Logger.ForEnclosingType();
    }
}

using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Service.GatewayClient.Api;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;

namespace Google.Hpe.Service.AppLibrary
{
    /// <summary>
    /// Publishes PC game events through the gateway, on behalf of the account's authenticated scope.
    /// </summary>
    public sealed class PcGameWaypointPublisher : IPcGameWaypointPublisher
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly IGatewayClientModule _gatewayClientModule;

        public PcGameWaypointPublisher(IGatewayClientModule gatewayClientModule)
        {
            _gatewayClientModule = Require.NotNull(gatewayClientModule);
        }

        public async Task PublishInstallEventToWaypointAsync(string packageName, Scoped<IAccountController> accountScope)
        {
            IAuthenticatedAccountController authenticatedAccount;
            try
            {
                authenticatedAccount = accountScope.GetValue().GetAuthenticatedScope().GetValue();
            }
            catch (ScopeInvalidatedException)
            {
                _log.Info($"Not publishing the install of {packageName}: the account is not signed in.");
                return;
            }

            await _gatewayClientModule.PublishPcEventToWaypointAsync(
                new PublishPcEventToWaypointRequest
                {
                    PackageName = packageName,
                    EventType = PublishPcEventToWaypointRequest.Types.PcEventType.Install,
                },
                authenticatedAccount);
        }
    }
}

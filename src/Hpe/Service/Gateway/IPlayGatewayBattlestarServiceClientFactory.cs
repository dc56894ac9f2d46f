/*
 * Builds gRPC clients for the Play Gateway Battlestar service from a flags controller, a hardware
 * provider and a PC id, and exposes the endpoint it last used.
 */
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using Google.Play.Games.Service.Phenotype;
using Google.Hpe.Service.SystemSettings;

namespace Google.Hpe.Service.Gateway
{
    /// <summary>
    /// Create gRPC client for Payments BattlestarService.
    /// </summary>
    public interface IPlayGatewayBattlestarServiceClientFactory
    {
        PlayGatewayBattlestarService.PlayGatewayBattlestarServiceClient Create(
            IPhenotypeFlagsController phenotypeFlagsController,
            IHardwareProvider hardwareProvider,
            string pcId);

        string GetLastUsedEndpoint();
    }
}

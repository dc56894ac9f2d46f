using Google.Play.Games.Gateway;
using Google.Play.Games.Service.GatewayClient.Api;
using Jab;

namespace Google.Hpe.Service.Gateway
{
    /// <summary>
    /// Registrations of the gateway client module and of the factory of its gRPC clients, whose endpoint comes from
    /// the phenotype flags.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(GrpcChannelCreator))]
    [Singleton(typeof(IPlayGatewayBattlestarServiceClientFactory), typeof(PlayGatewayBattlestarServiceClientFactory))]
    [Singleton(typeof(IGatewayClientModule), typeof(GatewayClientModule))]
    public interface IGatewayServiceProvider
    {
    }
}

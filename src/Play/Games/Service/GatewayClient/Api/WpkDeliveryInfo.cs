using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using Grpc.Core;

namespace Google.Play.Games.Service.GatewayClient.Api
{
    /// <summary>
    /// What the gateway answered to a WPK delivery request for one package: the PMI or DMI
    /// artifact to download, the server's delivery failure, or the gRPC status of a failed call.
    /// Exactly one of them is set.
    /// </summary>
    public sealed class WpkDeliveryInfo
    {
        private WpkDeliveryInfo(
            PmiArtifact? pmiArtifact = null,
            DmiArtifact? dmiArtifact = null,
            WpkDeliveryFailure? wpkDeliveryFailure = null,
            StatusCode? rpcStatusCode = null)
        {
            PmiArtifact = pmiArtifact;
            DmiArtifact = dmiArtifact;
            WpkDeliveryFailure = wpkDeliveryFailure;
            RpcStatusCode = rpcStatusCode;
        }

        public PmiArtifact? PmiArtifact { get; }

        public DmiArtifact? DmiArtifact { get; }

        public WpkDeliveryFailure? WpkDeliveryFailure { get; }

        public StatusCode? RpcStatusCode { get; }

        public static WpkDeliveryInfo CreatePmi(PmiArtifact artifact) => new(pmiArtifact: artifact);

        public static WpkDeliveryInfo CreateDmi(DmiArtifact artifact) => new(dmiArtifact: artifact);

        public static WpkDeliveryInfo CreateForWpkServerError(WpkDeliveryFailure failure) =>
            new(wpkDeliveryFailure: failure);

        public static WpkDeliveryInfo CreateForRpcError(StatusCode statusCode) => new(rpcStatusCode: statusCode);
    }
}

using Grpc.Core;

namespace Google.Hpe.Service.Security.Signals;

/// <summary>
/// RPC errors.
/// </summary>
public struct RpcError
{
    /// <summary>
    /// gRPC status code of the failed call.
    /// </summary>
    public StatusCode ErrorCode;
    /// <summary>
    /// Text detail of the error.
    /// </summary>
    public string Detail;
}

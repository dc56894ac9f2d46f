/*
 * Holds one immutable network-availability flag. Clone meets the protobuf deep-clone contract by
 * building a new instance with the same value.
 */
using Google.Protobuf;

namespace Google.Hpe.Service.Util;

public class NetworkState : IDeepCloneable<NetworkState>
{
    internal NetworkState(bool isNetworkAvailable)
    {
        IsNetworkAvailable = isNetworkAvailable;
    }

    internal bool IsNetworkAvailable { get; }

    public NetworkState Clone()
    {
        return new NetworkState(IsNetworkAvailable);
    }
}

namespace Google.Hpe.Service.Util;

using System;
using Google.Play.Games.Logging;

/// <summary>
/// A delegate that can be used to retrieve the current tick count.
/// </summary>
public delegate ulong TickCountRetriever();

/// <summary>
/// Interface for a heartbeat monitor that monitors the heart beat/liveness of a service by
/// periodically making an RPC call.
/// </summary>
public interface IHeartbeatMonitor : IDisposable
{
    /// <summary>
    /// Starts the heartbeat monitor.
    /// </summary>
    void Start();
}

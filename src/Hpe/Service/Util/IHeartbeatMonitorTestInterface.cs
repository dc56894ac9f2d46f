namespace Google.Hpe.Service.Util;

/// <summary>
/// Struct that has information about a heartbeat.
/// </summary>
public struct HeartbeatInfo
{
    /// <summary>
    /// Tick count when the last heartbeat was seen.
    /// </summary>
    internal ulong LastHeartbeatTickCount;

    /// <summary>
    /// Heartbeats missed since the last one seen.
    /// </summary>
    internal int SkippedHeartbeatCount;

    /// <summary>
    /// Tick count at which the next heartbeat is due.
    /// </summary>
    internal ulong NextExpectedHeartbeatTickCount;
}

/// <summary>
/// Unit test interface that provides additional methods to access <see cref="IHeartbeatMonitor"/>
/// parameters for testing.
/// </summary>
public interface IHeartbeatMonitorTestInterface : IHeartbeatMonitor
{
    /// <summary>
    /// Gets the current heartbeat.
    /// </summary>
    HeartbeatInfo CurrentHeartbeatInfo { get; }
}

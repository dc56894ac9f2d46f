using System.Threading;
using System.Threading.Tasks;

namespace Google.Hpe.Service.AppSession.Utils;

/// <summary>
/// Monitors the game for corruption
/// </summary>
internal interface IGameMonitorTestInterface : IGameMonitor
{
    /// <summary>
    /// Keeps watching the log file until cancellationToken is cancelled.
    /// </summary>
    Task MonitorLogFileAsync(CancellationToken cancellationToken);

    /// <summary>
    /// The bool result presumably reports whether a corruption pattern was found.
    /// </summary>
    Task<bool> CheckAllLogsAsync(CancellationToken cancellationToken);
}

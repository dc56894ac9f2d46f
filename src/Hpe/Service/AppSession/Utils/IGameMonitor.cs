using System;

namespace Google.Hpe.Service.AppSession.Utils;

/// <summary>
/// Monitors the game for corruption so the game can be reinstalled
/// </summary>
public interface IGameMonitor : IDisposable
{
    /// <summary>
    /// Start watching the guest logs for strings that indicate game corruption
    /// </summary>
    void Start();

    /// <summary>
    /// Raised when the monitor detects game corruption, so the game should be reinstalled.
    /// </summary>
    event EventHandler GameReinstallRequired;
}

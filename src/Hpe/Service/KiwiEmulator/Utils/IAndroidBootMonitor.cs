using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Hpe.Service.KiwiEmulator.Utils;

/// <summary>
/// Monitor Android boot progress.
/// </summary>
public interface IAndroidBootMonitor : IDisposable
{
    /// <summary>
    /// Event indicating that the boot has progressed or regressed.
    /// Note: Boot progress is only updated for a subset of boot stages.
    /// </summary>
    event EventHandler<BootProgressUpdateEventArgs>? BootProgressUpdated;

    /// <summary>
    /// Event indicating that user-data failed to be mounted and a wipe is needed as a next step.
    /// </summary>
    event EventHandler? AndroidWipeRequired;

    /// <summary>
    /// Event indicating that guest touch and vibrator HALs are ready.
    /// </summary>
    event EventHandler? GuestAcpiDaemonReady;

    /// <summary>
    /// Raised when the monitor detects a double fault panic during boot.
    /// </summary>
    public event EventHandler? DoubleFaultPanic;

    /// <summary>
    /// Raised when the monitor detects a kernel panic during boot.
    /// </summary>
    public event EventHandler? KernelPanic;

    /// <summary>
    /// Raised with the detected userdata filesystem type as its argument.
    /// </summary>
    public event EventHandler<string>? UserdataFsDetected;

    /// <summary>
    /// Starts monitoring the Android user interface status.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Checks boot logs for failures; matches are gathered in BootFailureLogs.
    /// </summary>
    public Task<bool> CheckLogsAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Set of boot failure log entries found so far; a set, so duplicate entries are kept once.
    /// </summary>
    public ISet<string> BootFailureLogs { get; }

    /// <summary>
    /// Userdata filesystem type, or null until one has been detected.
    /// </summary>
    public string? UserdataFsType { get; }
}

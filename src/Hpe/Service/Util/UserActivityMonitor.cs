namespace Google.Hpe.Service.Util;

using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;

/// <summary>
/// Polls the time since the user's last input every <see cref="MonitorUserActivityTimeInterval"/>
/// while monitoring, and raises <see cref="UserActivityEventHandler"/> when the user turns idle
/// (no input for <see cref="UserInactivityTimeout"/>) or active again. The first poll after a start
/// reports the state found.
/// </summary>
public sealed class UserActivityMonitor : IUserActivityMonitor
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    private readonly IUserActivityDetector _detector;
    private readonly IDelayerLite _delayer;
    private readonly object _lock = new();
    private CancellationTokenSource? _monitoring;

    public UserActivityMonitor(IUserActivityDetector detector, IDelayerLite delayer)
    {
        _detector = Require.NotNull(detector);
        _delayer = Require.NotNull(delayer);
    }

    /// <inheritdoc />
    public event EventHandler<UserActivityEventArgs>? UserActivityEventHandler;

    /// <inheritdoc />
    public TimeSpan UserInactivityTimeout { get; set; } = TimeSpan.FromMinutes(5);

    /// <inheritdoc />
    public TimeSpan MonitorUserActivityTimeInterval { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>Starts polling; a monitor already running keeps running.</summary>
    public void StartMonitoring()
    {
        CancellationTokenSource monitoring;
        lock (_lock)
        {
            if (_monitoring != null)
            {
                return;
            }

            _monitoring = monitoring = new CancellationTokenSource();
        }

        _ = MonitorAsync(monitoring.Token);
    }

    /// <inheritdoc />
    public void StopMonitoring()
    {
        lock (_lock)
        {
            _monitoring?.Cancel();
            _monitoring?.Dispose();
            _monitoring = null;
        }
    }

    /// <inheritdoc />
    public bool IsUserIdle() => _detector.GetTimeSpanSinceLastUserActivity() >= UserInactivityTimeout;

    /// <inheritdoc />
    public bool IsUserActive() => !IsUserIdle();

    private async Task MonitorAsync(CancellationToken ct)
    {
        bool? wasIdle = null;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var sinceLastActivity = _detector.GetTimeSpanSinceLastUserActivity();
                var isIdle = sinceLastActivity >= UserInactivityTimeout;
                if (isIdle != wasIdle)
                {
                    wasIdle = isIdle;
                    UserActivityEventHandler?.Invoke(
                        this, new UserActivityEventArgs(!isIdle, isIdle, sinceLastActivity));
                }

                await _delayer.Delay(MonitorUserActivityTimeInterval, ct);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            _log.Error($"User activity monitoring stopped: {e:full}");
        }
    }
}

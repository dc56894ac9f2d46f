using System;
using System.Drawing;

namespace Google.Hpe.Service.AppSession;

/// <summary>
/// Helper methods for gathering monitor state.
/// </summary>
public class AppSessionMonitorUtils : IAppSessionMonitorUtils
{
    private readonly IMonitorSizeProvider _monitorSizeProvider;

    /// <summary>
    /// Defaults to the Win32 provider; the internal overload lets another size provider be
    /// injected.
    /// </summary>
    public AppSessionMonitorUtils() : this(new Win32MonitorSizeProvider())
    {
    }

    internal AppSessionMonitorUtils(IMonitorSizeProvider monitorSizeProvider)
    {
        _monitorSizeProvider = monitorSizeProvider;
    }

    /// <summary>
    /// Get the display size of the target monitor.
    /// </summary>
    public Shared.V1.DisplaySize GetActualScreenSize(IntPtr hMonitor)
    {
        // The provider's size is copied field by field into the proto DisplaySize, so width and
        // height keep the provider's units.
        Size size = _monitorSizeProvider.GetActualScreenSize(hMonitor);
        return new Shared.V1.DisplaySize
        {
            Width = size.Width,
            Height = size.Height,
        };
    }
}

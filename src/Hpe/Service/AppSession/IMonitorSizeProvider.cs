/*
 * Returns the actual screen size, as a System.Drawing Size, of the monitor behind a native handle.
 */
using System.Drawing;

namespace Google.Hpe.Service.AppSession;

public interface IMonitorSizeProvider
{
    Size GetActualScreenSize(nint hMonitor);
}

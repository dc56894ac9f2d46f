/*
 * Wraps MonitorUtils.GetActualScreenSize behind IMonitorSizeProvider, passing the monitor handle
 * straight through.
 */
using Google.Play.Games.Utils;
using System.Drawing;

namespace Google.Hpe.Service.AppSession
{
    public class Win32MonitorSizeProvider : IMonitorSizeProvider
    {
        public Size GetActualScreenSize(nint hMonitor)
        {
            return MonitorUtils.GetActualScreenSize(hMonitor);
        }
    }
}

/*
 * Returns the actual screen size, as a DisplaySize, for the native monitor handle passed as
 * optionalMonitor.
 */
using Google.Hpe.Shared.V1;
using System;

namespace Google.Hpe.Service.AppSession
{
    public interface IAppSessionMonitorUtils
    {
        DisplaySize GetActualScreenSize(nint optionalMonitor);
    }
}

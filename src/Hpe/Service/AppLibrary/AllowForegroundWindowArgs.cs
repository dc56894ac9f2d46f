/*
 * Event data that carries a native window handle, held as a pointer-sized integer.
 */
using System;

namespace Google.Hpe.Service.AppLibrary
{
    public class AllowForegroundWindowArgs : EventArgs
    {
        public AllowForegroundWindowArgs(nint windowHandle)
        {
            WindowHandle = windowHandle;
        }

        public nint WindowHandle { get; }
    }
}

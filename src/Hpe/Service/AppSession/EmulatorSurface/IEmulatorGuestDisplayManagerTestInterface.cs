/*
 * Adds a test hook to the guest display manager for changing its display timeout.
 */
using System;

namespace Google.Hpe.Service.AppSession.EmulatorSurface
{
    internal interface IEmulatorGuestDisplayManagerTestInterface : IEmulatorGuestDisplayManager
    {
        void SetDisplayTimeout(TimeSpan displayTimeout);
    }
}

/*
 * Event arguments that carry one AndroidNotificationRequest. The request is passed through
 * NotNull() when built and exposed read-only as Request.
 */
using System;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.KiwiEmulator.Pcs
{
    public class AndroidNotificationRequestArgs : EventArgs
    {
        public AndroidNotificationRequestArgs(AndroidNotificationRequest request)
        {
            Request = request.NotNull();
        }

        public AndroidNotificationRequest Request { get; }
    }
}

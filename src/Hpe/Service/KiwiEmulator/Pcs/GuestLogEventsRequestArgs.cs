/*
 * Event arguments that carry a GuestLogEventsRequest. It is passed through NotNull() at
 * construction and exposed read-only as Request.
 */
using System;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.KiwiEmulator.Pcs
{
    public class GuestLogEventsRequestArgs : EventArgs
    {
        public GuestLogEventsRequestArgs(GuestLogEventsRequest request)
        {
            Request = request.NotNull();
        }

        public GuestLogEventsRequest Request { get; }
    }
}

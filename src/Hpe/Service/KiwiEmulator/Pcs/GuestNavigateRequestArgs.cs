/*
 * Event arguments that carry a GuestNavigateRequest. It is passed through NotNull() at
 * construction and exposed read-only as Request.
 */
using System;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.KiwiEmulator.Pcs
{
    public class GuestNavigateRequestArgs : EventArgs
    {
        public GuestNavigateRequestArgs(GuestNavigateRequest request)
        {
            Request = request.NotNull();
        }

        public GuestNavigateRequest Request { get; }
    }
}

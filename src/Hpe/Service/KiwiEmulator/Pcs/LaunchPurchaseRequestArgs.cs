/*
 * Event arguments that carry a LaunchPurchaseRequest. It is passed through NotNull() at
 * construction and exposed read-only as Request.
 */
using System;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.KiwiEmulator.Pcs
{
    public class LaunchPurchaseRequestArgs : EventArgs
    {
        public LaunchPurchaseRequestArgs(LaunchPurchaseRequest request)
        {
            Request = request.NotNull();
        }

        public LaunchPurchaseRequest Request { get; }
    }
}

/*
 * Event arguments that carry an InAppPurchaseHintRequest. It is passed through NotNull() at
 * construction and exposed read-only as Request.
 */
using System;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.KiwiEmulator.Pcs
{
    public class InAppPurchaseHintRequestArgs : EventArgs
    {
        public InAppPurchaseHintRequestArgs(InAppPurchaseHintRequest request)
        {
            Request = request.NotNull();
        }

        public InAppPurchaseHintRequest Request { get; }
    }
}

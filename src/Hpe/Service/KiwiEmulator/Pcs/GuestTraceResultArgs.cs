/*
 * Event arguments that carry a GuestTraceResult. It is checked with NotNull() when built and
 * exposed read-only as Result.
 */
using System;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.KiwiEmulator.Pcs
{
    public class GuestTraceResultArgs : EventArgs
    {
        public GuestTraceResultArgs(GuestTraceResult result)
        {
            Result = result.NotNull();
        }

        public GuestTraceResult Result { get; }
    }
}

/*
 * Event data pairing a TombstoneProtoState with a ResetGuestCrashTimestampUsec value, both set
 * only at initialization.
 */
using System;
using Google.Hpe.Service.V1;

namespace Google.Hpe.Service.KiwiEmulator {
    public class TombstoneProtoStateArgs : EventArgs
    {
        public TombstoneProtoState TombstoneProtoState { get; init; }

        public long ResetGuestCrashTimestampUsec { get; init; }
    }
}

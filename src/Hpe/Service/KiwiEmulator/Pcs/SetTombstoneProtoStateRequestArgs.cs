/*
 * Event payload for TombstoneProtoStateReceived; the request proto passes through Require.NotNull
 * before being stored in Request.
 */
using System;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.KiwiEmulator.Pcs
{
    public class SetTombstoneProtoStateRequestArgs : EventArgs
    {
        public SetTombstoneProtoStateRequestArgs(SetTombstoneProtoStateRequest request)
        {
            Request = Require.NotNull(request);
        }

        public SetTombstoneProtoStateRequest Request { get; }
    }
}

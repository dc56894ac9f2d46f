/*
 * Event payload for ResetAdIdResultReceived, holding the result proto after a Require.NotNull
 * check in the constructor.
 */
using System;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.KiwiEmulator.Pcs
{
    public class ResetAdIdResultArgs : EventArgs
    {
        public ResetAdIdResultArgs(ResetAdIdResult result)
        {
            Result = Require.NotNull(result);
        }

        public ResetAdIdResult Result { get; }
    }
}

/*
 * Event payload for RemoveAndroidUserResultReceived, holding a result proto checked by
 * Require.NotNull when constructed.
 */
using System;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.KiwiEmulator.Pcs
{
    public class RemoveAndroidUserResultArgs : EventArgs
    {
        public RemoveAndroidUserResultArgs(RemoveAndroidUserResult result)
        {
            Result = Require.NotNull(result);
        }

        public RemoveAndroidUserResult Result { get; }
    }
}

/*
 * Event arguments that carry a ClearAndroidUserResult. It is passed through NotNull() when built
 * and exposed read-only as Result.
 */
using System;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.KiwiEmulator.Pcs
{
    public class ClearAndroidUserResultArgs : EventArgs
    {
        public ClearAndroidUserResultArgs(ClearAndroidUserResult result)
        {
            Result = result.NotNull();
        }

        public ClearAndroidUserResult Result { get; }
    }
}

/*
 * Event payload for ResetPurchaseAuthSettingsResultReceived; the result proto passes through
 * Require.NotNull before being stored in Result.
 */
using System;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.KiwiEmulator.Pcs
{
    public class ResetPurchaseAuthSettingsResultArgs : EventArgs
    {
        public ResetPurchaseAuthSettingsResultArgs(ResetPurchaseAuthSettingsResult result)
        {
            Result = Require.NotNull(result);
        }

        public ResetPurchaseAuthSettingsResult Result { get; }
    }
}

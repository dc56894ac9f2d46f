/*
 * Event arguments that carry a CreateAndroidUserResult. It is passed through NotNull() when built
 * and exposed read-only as Result.
 */
using System;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.KiwiEmulator.Pcs
{
    public class CreateAndroidUserResultArgs : EventArgs
    {
        public CreateAndroidUserResultArgs(CreateAndroidUserResult result)
        {
            Result = result.NotNull();
        }

        public CreateAndroidUserResult Result { get; }
    }
}

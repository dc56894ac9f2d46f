/*
 * Event arguments wrapping an AddGuestDisplayResponse, passed through Require.NotNull at
 * construction and exposed read-only as Result.
 */
using System;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.KiwiEmulator
{
    public class AddGuestDisplayResponseArgs: EventArgs
    {
        public AddGuestDisplayResponseArgs(AddGuestDisplayResponse result)
        {
            Result = Require.NotNull(result);
        }

        public AddGuestDisplayResponse Result { get; }
    }
}

/*
 * Sealed event arguments that carry only an integer guest display id. The id is stored as given,
 * with no range check.
 */
using System;

namespace Google.Hpe.Service.KiwiEmulator.Pcs
{
    public sealed class GuestUseKiwiMouseRequestArgs : EventArgs
    {
        public GuestUseKiwiMouseRequestArgs(int guestDisplayId)
        {
            GuestDisplayId = guestDisplayId;
        }

        public int GuestDisplayId { get; }
    }
}

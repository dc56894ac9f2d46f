/*
 * Event arguments that carry an AndroidUserState. It is checked with NotNull() at construction and
 * exposed read-only as State.
 */
using System;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.KiwiEmulator.Pcs
{
    public class AndroidUserStateArgs : EventArgs
    {
        public AndroidUserStateArgs(AndroidUserState state)
        {
            State = state.NotNull();
        }

        public AndroidUserState State { get; }
    }
}

/*
 * Wraps a KiwiVmDisplayState in a sealed argument object whose read-only State is set once by the
 * constructor.
 */
using Google.Hpe.Service.V1;

namespace Google.Hpe.Service.KiwiEmulator
{
    public sealed class KiwiVmDisplayStateReceivedArgs
    {
        public KiwiVmDisplayStateReceivedArgs(KiwiVmDisplayState state)
        {
            State = state;
        }

        public KiwiVmDisplayState State { get; }
    }
}

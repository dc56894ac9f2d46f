/*
 * Sealed event arguments that wrap a ChangeVolumeControlRequest. It is passed through NotNull() in
 * the constructor and exposed read-only as Request.
 */
using System;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.KiwiEmulator.Pcs
{
    public sealed class ChangeVolumeControlRequestArgs : EventArgs
    {
        public ChangeVolumeControlRequestArgs(ChangeVolumeControlRequest request)
        {
            Request = request.NotNull();
        }

        public ChangeVolumeControlRequest Request { get; }
    }
}

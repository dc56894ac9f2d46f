/*
 * Sealed event arguments that hold one ChangeCursorRequest. It is passed through NotNull() at
 * construction and exposed as Request.
 */
using System;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.KiwiEmulator.Pcs
{
    public sealed class ChangeCursorRequestArgs : EventArgs
    {
        public ChangeCursorRequestArgs(ChangeCursorRequest request)
        {
            Request = request.NotNull();
        }

        public ChangeCursorRequest Request { get; }
    }
}

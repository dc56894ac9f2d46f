/*
 * Sealed event arguments that wrap a ChangeAndroidResolutionRequest. The request is run through
 * NotNull() in the constructor and exposed read-only as Request.
 */
using System;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.KiwiEmulator.Pcs
{
    public sealed class ChangeAndroidResolutionRequestArgs : EventArgs
    {
        public ChangeAndroidResolutionRequestArgs(ChangeAndroidResolutionRequest request)
        {
            Request = request.NotNull();
        }

        public ChangeAndroidResolutionRequest Request { get; }
    }
}

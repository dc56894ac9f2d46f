/*
 * Event arguments that carry a ChangeUserSettingsRequest from the Shared.V1 namespace. It is
 * checked with NotNull() and exposed read-only as Request.
 */
using System;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.KiwiEmulator.Pcs
{
    public class ChangeUserSettingsRequestArgs : EventArgs
    {
        public ChangeUserSettingsRequestArgs(ChangeUserSettingsRequest request)
        {
            Request = request.NotNull();
        }

        public ChangeUserSettingsRequest Request { get; }
    }
}

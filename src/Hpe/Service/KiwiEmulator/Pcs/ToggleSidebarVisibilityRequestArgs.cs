/*
 * Event payload for ToggleSidebarVisibilityRequested; the request proto passes through
 * Require.NotNull before being stored in Request.
 */
using System;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.KiwiEmulator.Pcs
{
    public sealed class ToggleSidebarVisibilityRequestArgs : EventArgs
    {
        public ToggleSidebarVisibilityRequestArgs(ToggleSidebarVisibilityRequest request)
        {
            Request = Require.NotNull(request);
        }

        public ToggleSidebarVisibilityRequest Request { get; }
    }
}

/*
 * Event payload for UpdateWindowsClipboardRequested; the request proto passes through
 * Require.NotNull before being stored in Request.
 */
using System;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.KiwiEmulator.Pcs
{
    public class UpdateWindowsClipboardRequestArgs : EventArgs
    {
        public UpdateWindowsClipboardRequestArgs(UpdateWindowsClipboardRequest request)
        {
            Request = Require.NotNull(request);
        }

        public UpdateWindowsClipboardRequest Request { get; }
    }
}

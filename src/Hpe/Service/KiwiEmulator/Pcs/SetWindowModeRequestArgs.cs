/*
 * Event payload for WindowModeSetRequested; it holds only the mode enum and display id copied out
 * of the request.
 */
using System;
using Google.Hpe.Service.V1;

namespace Google.Hpe.Service.KiwiEmulator.Pcs
{
    public sealed class SetWindowModeRequestArgs : EventArgs
    {
        public SetWindowModeRequestArgs(WindowState.Types.Mode mode, int displayId)
        {
            Mode = mode;
            DisplayId = displayId;
        }

        public WindowState.Types.Mode Mode { get; }

        public int DisplayId { get; }
    }
}

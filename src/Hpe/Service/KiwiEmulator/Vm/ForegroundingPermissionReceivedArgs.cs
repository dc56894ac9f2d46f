/*
 * Event data wrapping one ForegroundingPermissionResult, passed through Require.NotNull in the
 * constructor; the private setter means only this class can replace it.
 */
using System;
using Google.Hpe.Utils;
using Google.Hpe.Service.V1;

namespace Google.Hpe.Service.KiwiEmulator.Vm {
    public class ForegroundingPermissionReceivedArgs : EventArgs {
        public ForegroundingPermissionReceivedArgs(ForegroundingPermissionResult result) {
            Result = Require.NotNull(result);
        }

        public ForegroundingPermissionResult Result { get; private set; }
    }
}

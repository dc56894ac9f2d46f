using System;

using V1 = Google.Hpe.Service.V1;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.KiwiEmulator
{
    /// <summary>
    /// Used to signal <see cref="V1.UserExitGameFromVmRequest"/> to be sent from the games client.
    /// </summary>
    public class UserExitGameFromVmRequestArgs : EventArgs
    {
        /// <summary>
        /// Wraps a request received from the virtual machine. The request must not be null.
        /// </summary>
        public UserExitGameFromVmRequestArgs(V1.UserExitGameFromVmRequest request)
        {
            Request = Require.NotNull(request);
        }

        /// <summary>
        /// The wrapped request. It is never null.
        /// </summary>
        public V1.UserExitGameFromVmRequest Request { get; }
    }
}

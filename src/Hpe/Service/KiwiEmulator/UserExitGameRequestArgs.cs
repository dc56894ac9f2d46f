using V1 = Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using System;

namespace Google.Hpe.Service.KiwiEmulator
{
    /// <summary>
    /// Used to signal <see cref="V1.UserExitGameRequest"/> to be sent from the games client.
    /// </summary>
    public class UserExitGameRequestArgs : EventArgs
    {
        /// <summary>
        /// Wraps an exit request. The request must not be null; a null argument is rejected at
        /// construction.
        /// </summary>
        public UserExitGameRequestArgs(V1.UserExitGameRequest request)
        {
            Request = Require.NotNull(request);
        }

        public V1.UserExitGameRequest Request { get; }
    }
}

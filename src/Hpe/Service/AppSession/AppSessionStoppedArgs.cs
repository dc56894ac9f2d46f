using System;

using Google.Hpe.Service.AppSession;
using Google.Hpe.Service.V1;

namespace Google.Hpe.Service.AppSession
{
    /// <summary>
    /// Stores the information about a stopped game session that is used
    /// for the logs and for internal reporting.
    /// </summary>
    public record AppSessionStoppedArgs
    {
        /// <summary>
        /// The App snapshot that was last known.
        /// </summary>
        public V1.App LastKnownPcsAppState { get; init; }

        /// <summary>
        /// The result/reason for why the session was stopped
        /// </summary>
        public AppSessionState.Types.Stopped.Types.Result Result { get; init; }

        /// <summary>
        /// How long the session lasted, in seconds
        /// </summary>
        public Int64 SessionDurationSeconds { get; init; }

        /// <summary>
        /// The number of logical sessions that were active upon termination.
        /// </summary>
        public int NumActiveSessions { get; init; }
    }
}

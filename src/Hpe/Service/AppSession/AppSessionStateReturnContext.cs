using Google.Hpe.Service.AppSession;
using Google.Hpe.Service.V1;

namespace Google.Hpe.Service.AppSession
{
    /// <summary>
    /// This is required by the state machine in order to handle the transition
    /// and pass additional context between states.
    /// </summary>
    internal record AppSessionStateReturnContext
    {
        /// <summary>
        /// Stores the last PCS state
        /// </summary>
        internal V1.App LastKnownPcsAppState { get; init; }

        /// <summary>
        /// Keeps track of the reason the stream was stopped (user generated or a failure)
        /// </summary>
        internal AppSessionState.Types.Stopped.Types.Result Result { get; init; }

        /// <summary>
        /// Keeps track of how long this session lasted (seconds)
        /// </summary>
        internal long SessionDurationSeconds { get; init; }
    }
}

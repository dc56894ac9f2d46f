namespace Google.Hpe.Service.AppSession
{
    /// <summary>
    /// State of one game session: the game, its Android user, its surface and where it is in its
    /// life (starting, running, stopping, stopped).
    /// </summary>
    public sealed partial class AppSessionState
    {
        /// <summary>Whether the game is running.</summary>
        public bool IsRunning() => StatusCase == StatusOneofCase.Running;

        /// <summary>Whether the session is live: starting or running, not stopping or stopped.</summary>
        public bool IsActive() => StatusCase is StatusOneofCase.Starting or StatusOneofCase.Running;
    }
}

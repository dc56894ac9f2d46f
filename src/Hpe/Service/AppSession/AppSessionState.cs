namespace Google.Hpe.Service.AppSession
{
    /// <summary>
    /// State of one game session: the game, its Android user, its surface and where it is in its
    /// life (starting, running, stopping, stopped).
    /// </summary>
    public sealed partial class AppSessionState
    {
        /// <summary>Whether the session is starting.</summary>
        public bool IsStarting() => StatusCase == StatusOneofCase.Starting;

        /// <summary>Whether the game is running.</summary>
        public bool IsRunning() => StatusCase == StatusOneofCase.Running;

        /// <summary>Whether the session is stopping.</summary>
        public bool IsStopping() => StatusCase == StatusOneofCase.Stopping;

        /// <summary>Whether the session is live: starting or running, not stopping or stopped.</summary>
        public bool IsActive() => IsStarting() || IsRunning();

        /// <summary>Whether the session is starting or running.</summary>
        public bool IsStartingOrRunning() => IsActive();

        /// <summary>The mode of the session's window; unspecified while it has no surface.</summary>
        public V1.WindowState.Types.Mode WindowMode => SurfaceState?.Window?.Mode ?? V1.WindowState.Types.Mode.Unspecified;
    }
}

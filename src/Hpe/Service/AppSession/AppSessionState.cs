namespace Google.Hpe.Service.AppSession
{
    /// <summary>
    /// One app session (a game running for an Android user) and where it is in its life.
    /// </summary>
    public sealed partial class AppSessionState
    {
        /// <summary>Whether the session is starting.</summary>
        public bool IsStarting() => StateCase == StateOneofCase.Starting;

        /// <summary>Whether the session is running.</summary>
        public bool IsRunning() => StateCase == StateOneofCase.Running;

        /// <summary>Whether the session is starting or running.</summary>
        public bool IsStartingOrRunning() => IsStarting() || IsRunning();

        /// <summary>Whether the session is stopping.</summary>
        public bool IsStopping() => StateCase == StateOneofCase.Stopping;
    }
}

namespace Google.Hpe.Service.V1
{
    /// <summary>
    /// State of one guest audio session and of the host connection to it.
    /// </summary>
    public sealed partial class AudioSessionState
    {
        /// <summary>Whether the host is not connected to the session and has not tried yet.</summary>
        public bool IsUninitialized() => StateCase == StateOneofCase.Uninitialized;

        /// <summary>Whether the host is connected to the session.</summary>
        public bool IsInitialized() => StateCase == StateOneofCase.Initialized;

        /// <summary>Whether the last attempt to connect to the session failed.</summary>
        public bool IsConnectionError() => StateCase == StateOneofCase.ConnectionError;

        /// <summary>
        /// Whether the host may drop its side of the session: it is connected, or its last
        /// attempt failed, so that going back to uninitialized lets it connect again later.
        /// </summary>
        public bool IsReadyToDisconnect() => IsInitialized() || IsConnectionError();
    }
}

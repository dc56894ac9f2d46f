namespace Google.Play.Games.Service.PcGameLibrary.Api
{
    /// <summary>
    /// The outcome of a request to launch a game from a game library.
    /// </summary>
    public enum LaunchGameResult
    {
        Success = 0,

        /// <summary>
        /// An Android game's launch was handed to the emulator: the launch succeeded.
        /// </summary>
        LaunchGameOnLaunchInitiated = Success,

        Failed = 1,
        LaunchFailure = 2,
        LaunchGameFailure = 3,

        /// <summary>
        /// The service was not started far enough to launch a game.
        /// </summary>
        BssNotStartedFailure = 4,

        /// <summary>
        /// The game is busy (installing, updating, uninstalling) and declined the launch.
        /// </summary>
        Busy = 5,
        IsAlreadyRunning = 6,

        /// <summary>
        /// The launch was not tried, for example because the user declined it.
        /// </summary>
        LaunchWasNotAttempted = 7,

        /// <summary>
        /// The game is not installed in the library.
        /// </summary>
        LaunchGameSuccessAppNotInstalled = 8,
    }
}

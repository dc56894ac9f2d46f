using Google.Play.Games.Observables;

namespace Google.Hpe.Service.Interaction
{
    /// <summary>
    /// Tracks the launch, install and uninstall of games as sessions that are keyed by a Guid. Each
    /// session starts with a Start call that gives the package name. It then ends with the matching
    /// Complete or Fail call, which uses the same Guid. The result is published through the state
    /// observable. Only the Start calls carry the package name, so the end calls must pass the same
    /// Guid as the start, or the end cannot be tied to its session. Each kind of operation has its
    /// own trio of calls, so mixing them across kinds is not valid. For example, a launch that was
    /// started with StartGameLaunch should end with CompleteGameLaunch or FailGameLaunch. Failures
    /// carry a reason so the state can tell why the operation stopped.
    /// </summary>
    public interface IUserInteractionModule
    {
        /// <summary>
        /// Observable for subscribing to UserInteractionState changes.
        /// </summary>
        IStateObservable<UserInteractionState> UserInteractionStateObservable { get; }

        /// <summary>
        /// Handle the start of the game launch.
        /// </summary>
        /// <param name="packageName">Package name of the game being launched.</param>
        /// <param name="sessionGuid">Guid representing the current launch session.</param>
        void StartGameLaunch(string packageName, System.Guid sessionGuid);

        /// <summary>
        /// Handle the completion of the game launch.
        /// </summary>
        /// <param name="sessionGuid">Guid representing the current launch session.</param>
        void CompleteGameLaunch(System.Guid sessionGuid);

        /// <summary>
        /// Handle game launch failure.
        /// </summary>
        /// <param name="sessionGuid">The unique session identifier for the ongoing operation.</param>
        /// <param name="reason">The reason for the failure.</param>
        void FailGameLaunch(System.Guid sessionGuid, InteractionFailureReason reason);

        /// <summary>
        /// Handle the start of the game install.
        /// </summary>
        /// <param name="packageName">Package name of the game being launched.</param>
        /// <param name="sessionGuid">Guid representing the current install session.</param>
        void StartGameInstall(string packageName, System.Guid sessionGuid);

        /// <summary>
        /// Handle the completion of the game install.
        /// </summary>
        /// <param name="sessionGuid">Guid representing the current install session.</param>
        void CompleteGameInstall(System.Guid sessionGuid);

        /// <summary>
        /// Handle game install failure.
        /// </summary>
        /// <param name="sessionGuid">The unique session identifier for the ongoing operation.</param>
        /// <param name="reason">The reason for the failure.</param>
        void FailGameInstall(System.Guid sessionGuid, InteractionFailureReason reason);

        /// <summary>
        /// Handle the start of the game uninstall.
        /// </summary>
        /// <param name="packageName">Package name of the game being launched.</param>
        /// <param name="sessionGuid">Guid representing the current uninstall session.</param>
        void StartGameUninstall(string packageName, System.Guid sessionGuid);

        /// <summary>
        /// Handle the completion of the game uninstall.
        /// </summary>
        /// <param name="sessionGuid">Guid representing the current uninstall session.</param>
        void CompleteGameUninstall(System.Guid sessionGuid);

        /// <summary>
        /// Handle game uninstall failure.
        /// </summary>
        /// <param name="sessionGuid">The unique session identifier for the ongoing operation.</param>
        /// <param name="reason">The reason for the failure.</param>
        void FailGameUninstall(System.Guid sessionGuid, InteractionFailureReason reason);
    }
}

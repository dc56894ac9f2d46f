namespace Google.Hpe.Service.Feedback
{
    /// <summary>
    /// Interacts with the Play Games Log Upload & Feedback Service to launch feedback UI for user in debug builds.
    /// </summary>
    public interface IFeedbackModule
    {
        /// <summary>
        /// Launches feedback UI with some default metadata.
        /// </summary>
        void LaunchFeedback();

        /// <summary>
        /// Launches feedback UI with custom request.
        /// </summary>
        void LaunchFeedback(V1.LaunchFeedbackRequest request);
    }
}

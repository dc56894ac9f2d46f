using Google.Play.Games.Feedback;
using Google.Play.Games.Service.Phenotype;

namespace Google.Hpe.Service.Feedback
{
    /// <summary>
    /// Factory to create an instance of ViewModelProperties.
    /// </summary>
    public interface IFeedbackViewModelPropertiesFactory
    {
        /// <summary>
        /// Creates a new instance of FeedbackViewModelProperties.
        /// </summary>
        IFeedbackViewModelProperties Create(IPhenotypeFlagsController phenotypeFlagsController);
    }
}

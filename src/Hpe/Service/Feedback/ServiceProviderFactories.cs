/*
 * Declares two Jab service provider modules that register the feedback uploader and the view-model
 * properties factory; they differ in the FeedbackSource stamped on the factory, Gpgs for dev and
 * StaticPage for prod. The prod module also registers MultiAccountInfoCollector. Each module
 * imports its nested static class, whose factory method sets FeedbackSource on the singleton
 * Factory and returns it for the interface registration. As a result, the concrete Factory and
 * IFeedbackViewModelPropertiesFactory resolve to the same instance.
 */
using Jab;

namespace Google.Hpe.Service.Feedback
{
    [ServiceProviderModule]
    [Import(typeof(ServiceProviderFactories))]
    public interface IDevFeedbackModuleProvider
    {
        [ServiceProviderModule]
        [Singleton(typeof(FeedbackViewModelProperties.Factory))]
        [Singleton(typeof(FeedbackUploader))]
        [Singleton(typeof(IFeedbackViewModelPropertiesFactory), Factory = nameof(CreateFeedbackViewModelPropertiesFactory))]
        public static class ServiceProviderFactories
        {
            public static IFeedbackViewModelPropertiesFactory CreateFeedbackViewModelPropertiesFactory(
                FeedbackViewModelProperties.Factory factoryImpl)
            {
                factoryImpl.FeedbackSource = Play.Gateway.Adapter.Battlestar.V1.Proto.FeedbackSource.Gpgs;
                return factoryImpl;
            }
        }
    }

    [ServiceProviderModule]
    [Import(typeof(ServiceProviderFactories))]
    [Singleton(typeof(LogFilesCollectors.MultiAccountInfoCollector))]
    public interface IProdFeedbackModuleProvider
    {
        [ServiceProviderModule]
        [Singleton(typeof(FeedbackViewModelProperties.Factory))]
        [Singleton(typeof(FeedbackUploader))]
        [Singleton(typeof(IFeedbackViewModelPropertiesFactory), Factory = nameof(CreateFeedbackViewModelPropertiesFactory))]
        public static class ServiceProviderFactories
        {
            public static IFeedbackViewModelPropertiesFactory CreateFeedbackViewModelPropertiesFactory(
                FeedbackViewModelProperties.Factory factoryImpl)
            {
                factoryImpl.FeedbackSource = Play.Gateway.Adapter.Battlestar.V1.Proto.FeedbackSource.StaticPage;
                return factoryImpl;
            }
        }
    }
}

using Jab;

namespace Google.Hpe.Service.Feedback
{
    /// <summary>
    /// The feedback module, which builds its window on the WPF dispatcher: imported by
    /// <see cref="IWpfServiceProvider"/>. Its view model's properties come from the edition's
    /// <see cref="IProdFeedbackModuleProvider"/> or <see cref="IDevFeedbackModuleProvider"/>.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(IFeedbackModule), typeof(FeedbackModule))]
    public interface IFeedbackServiceProvider
    {
    }
}

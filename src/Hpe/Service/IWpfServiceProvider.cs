using Google.Hpe.Service.Launch;
using Jab;

namespace Google.Hpe.Service
{
    /// <summary>
    /// Registrations of services that are WPF objects or are made from them (the application, its dispatcher,
    /// windows), apart from the rest so that the container can be built where WPF can't load.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(IExitService), typeof(ExitService))]
    [Singleton(typeof(ShutdownBlocker))]
    [Singleton(typeof(PrimaryInstanceSetup))]
    [Singleton(typeof(SingleInstanceRunner))]
    public interface IWpfServiceProvider
    {
    }
}

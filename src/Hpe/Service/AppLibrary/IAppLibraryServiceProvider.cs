using Jab;

namespace Google.Hpe.Service.AppLibrary
{
    /// <summary>
    /// Registrations of the app library's services.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(ICapturedMouseAccelerationAllowList), typeof(CapturedMouseAccelerationAllowList))]
    [Singleton(typeof(IPcGameLibraryUtil), typeof(PcGameLibraryUtil))]
    public interface IAppLibraryServiceProvider
    {
    }
}

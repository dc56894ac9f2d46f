using Jab;

namespace Google.Hpe.Service.Adb
{
    /// <summary>
    /// Registrations of the ADB module.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(IAdbModule), typeof(AdbModule))]
    public interface IAdbServiceProvider
    {
    }
}

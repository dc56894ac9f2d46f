using Jab;

namespace Google.Hpe.Service.SystemCompatibility
{
    /// <summary>
    /// Registrations of the system compatibility check.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(ISystemCompatibilityModule), typeof(SystemCompatibilityModule))]
    [Singleton(typeof(IHardwareCompatibilityLib), typeof(HardwareCompatibilityLib))]
    public interface ISystemCompatibilityServiceProvider
    {
    }
}

using Jab;

namespace Google.Hpe.Service.Security
{
    /// <summary>
    /// Registrations of the security library's interop and of the security scan module.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(ISecurityInterop), typeof(SecurityInterop))]
    [Singleton(typeof(ISecurityScanModule), typeof(SecurityScanModule))]
    public interface ISecurityServiceProvider
    {
    }
}

using Jab;

namespace Google.Hpe.Service.Security
{
    /// <summary>
    /// Registrations of the security library's interop.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(ISecurityInterop), typeof(SecurityInterop))]
    public interface ISecurityServiceProvider
    {
    }
}

using Jab;

namespace Google.Hpe.Service.SecureEnv
{
    /// <summary>
    /// Registrations of the secure environment's services.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(ISecureEnvCommUnitFactory), typeof(SecureEnvCommUnitFactory))]
    public interface ISecureEnvServiceProvider
    {
    }
}

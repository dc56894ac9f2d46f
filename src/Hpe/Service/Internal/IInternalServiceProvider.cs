using Jab;

namespace Google.Hpe.Service.Internal
{
    /// <summary>
    /// Registrations of the internal-build utilities.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(IInternalUtil), typeof(InternalUtil))]
    public interface IInternalServiceProvider
    {
    }
}

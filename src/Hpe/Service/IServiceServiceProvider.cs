using Google.Play.Games.Service.Util;
using Jab;

namespace Google.Hpe.Service
{
    /// <summary>
    /// Registrations of the program-wide services that stand at the top of the service's folder.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(ICultureProvider), typeof(CultureProvider))]
    public interface IServiceServiceProvider
    {
    }
}

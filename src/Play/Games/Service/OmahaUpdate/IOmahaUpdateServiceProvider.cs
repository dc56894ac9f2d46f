using Jab;

namespace Google.Play.Games.Service.OmahaUpdate;

/// <summary>
/// The Omaha update service (the stand-in for the updater host program).
/// </summary>
[ServiceProviderModule]
[Singleton(typeof(IOmahaUpdateService), typeof(LocalOmahaUpdateService))]
public interface IOmahaUpdateServiceProvider
{
}

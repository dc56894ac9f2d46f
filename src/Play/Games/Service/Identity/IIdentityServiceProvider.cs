using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Launch;
using Google.Play.Games.Service.Identity.Api;
using Jab;

namespace Google.Play.Games.Service.Identity;

/// <summary>
/// The identity module (the stand-in for the desktop identity service), started with the
/// <see cref="Runnable"/> stage.
/// </summary>
[ServiceProviderModule]
[Singleton(typeof(IIdentityModule), typeof(LocalIdentityModule))]
[Transient(typeof(IEagerService<Runnable>), typeof(SelfStartingEagerService<Runnable, IIdentityModule>))]
public interface IIdentityServiceProvider
{
}

using Google.Play.Games.Service.GoogleDesktopServices.Apps;
using Google.Play.Games.Service.GoogleDesktopServices.Billing;
using Google.Play.Games.Service.GoogleDesktopServices.PcId;
using Jab;

namespace Google.Play.Games.Service.GoogleDesktopServices;

/// <summary>
/// Registers the program's side of Google Desktop Services: its PC id, billing and package
/// manager, answered by the stand-ins for the absent host program.
/// </summary>
[ServiceProviderModule]
[Singleton(typeof(IGdsPcIdModule), typeof(LocalGdsPcIdModule))]
[Singleton(typeof(IGdsBillingController), typeof(UnavailableGdsBillingController))]
[Singleton(typeof(IGdsPackageManagerController), typeof(LocalGdsPackageManagerController))]
[Singleton(typeof(SimpleExecutableProcessWrapper.Factory))]
public interface IGoogleDesktopServicesServiceProvider
{
}

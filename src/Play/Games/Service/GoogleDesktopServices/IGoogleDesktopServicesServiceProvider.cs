using Google.Play.Games.Service.GoogleDesktopServices.Billing;
using Google.Play.Games.Service.GoogleDesktopServices.PcId;
using Jab;

namespace Google.Play.Games.Service.GoogleDesktopServices;

/// <summary>
/// Registers the program's side of Google Desktop Services: its PC id and billing, answered by
/// the stand-ins for the absent host program.
/// </summary>
[ServiceProviderModule]
[Singleton(typeof(IGdsPcIdModule), typeof(NoGdsPcIdModule))]
[Singleton(typeof(IGdsBillingController), typeof(UnavailableGdsBillingController))]
public interface IGoogleDesktopServicesServiceProvider
{
}

/*
 * Exposes the controller's pending account, restart, instance-switch and details-page tasks for
 * tests, plus a direct call that processes a Play Store details navigation event.
 */
using System.Threading.Tasks;

namespace Google.Hpe.Service.Client;

internal interface IClientControllerTestInterface : IClientController
{
    Task AddAccountTestTask { get; }
    Task RemoveAccountTestTask { get; }
    Task RestartTestTask { get; }
    Task SwitchInstanceTestTask { get; }
    Task OpenDetailsPageRequestedTask { get; }
    Task ProcessPlayStoreDetailsNavigationRequestedEventAsync();
}

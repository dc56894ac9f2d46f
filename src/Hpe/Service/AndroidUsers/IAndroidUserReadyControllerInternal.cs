/*
 * Adds to the Android user ready controller an internal async operation that takes a
 * ResetPurchaseAuthSettingsRequest and resets purchase auth settings.
 */
using Google.Hpe.Service.V1;
using Google.Play.Games.Service.AndroidUsers.API;

namespace Google.Hpe.Service.AndroidUsers {
using static Google.Play.Games.Observables.ObservableUtil;
using System.Threading.Tasks;

internal interface IAndroidUserReadyControllerInternal : IAndroidUserReadyController {
  Task ResetPurchaseAuthSettingsAsync(ResetPurchaseAuthSettingsRequest request);
}

}

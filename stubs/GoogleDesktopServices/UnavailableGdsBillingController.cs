// Stand-in for the billing service of Google Desktop Services, a separate host program that shows
// the purchase window and charges the account; it can't be had here. The stand-in never buys
// anything: every purchase is answered as not made (Failure), as it is when the billing service is
// unavailable.
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Service.V1;
using Google.Play.Games.Logging;

namespace Google.Play.Games.Service.GoogleDesktopServices.Billing;

/// <summary>
/// An <see cref="IGdsBillingController"/> for a PC without Google Desktop Services: no purchases.
/// </summary>
public class UnavailableGdsBillingController : IGdsBillingController
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    public Task PreparePurchaseAsync(int sourcePid) => Task.CompletedTask;

    public Task<LaunchPurchaseResult> LaunchPurchaseAsync(
        LaunchPurchaseRequest request,
        string accountId,
        string? referrer = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        _log.Warn($"Billing service unavailable; purchase of {request.ItemId} not made.");
        return Task.FromResult(LaunchPurchaseResult.Failure);
    }
}

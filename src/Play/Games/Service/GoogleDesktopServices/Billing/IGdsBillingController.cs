using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Service.V1;

namespace Google.Play.Games.Service.GoogleDesktopServices.Billing
{
    /// <summary>
    /// In-game purchases through the billing service of Google Desktop Services.
    /// </summary>
    public interface IGdsBillingController
    {
        /// <summary>
        /// Lets the billing service get ready for a purchase that the process
        /// <paramref name="sourcePid"/> is about to ask for.
        /// </summary>
        Task PreparePurchaseAsync(int sourcePid);

        /// <summary>
        /// Runs the purchase flow of <paramref name="request"/> for the account
        /// <paramref name="accountId"/>, with the game's install referrer if there is one.
        /// </summary>
        Task<LaunchPurchaseResult> LaunchPurchaseAsync(
            LaunchPurchaseRequest request,
            string accountId,
            string? referrer = null,
            CancellationToken cancellationToken = default);
    }
}

using Google.Play.Games.Metrics;

namespace Google.Hpe.Service.V1
{
    /// <summary>
    /// A request to run the purchase flow for an item, for an Android user.
    /// </summary>
    public sealed partial class LaunchPurchaseRequest
    {
        /// <summary>
        /// The metric details of the request: the purchased item's id, recorded as the package.
        /// </summary>
        public RecordDetails ToRecordDetails() =>
            new() { PackageDetails = new PackageDetails { PackageName = ItemId } };
    }
}

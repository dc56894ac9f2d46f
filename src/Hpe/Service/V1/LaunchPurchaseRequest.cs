using Google.Play.Games.Metrics;

namespace Google.Hpe.Service.V1
{
    /// <summary>
    /// A request to run the purchase flow for an item, for an Android user.
    /// </summary>
    public sealed partial class LaunchPurchaseRequest
    {
        // The item type (store document type) of an Android app; other types are in-app items and subscriptions.
        private const int AndroidAppItemType = 1;

        /// <summary>
        /// The metric details of the request: the purchased item's id, recorded as the package.
        /// </summary>
        public RecordDetails ToRecordDetails() =>
            new() { PackageDetails = new PackageDetails { PackageName = ItemId } };

        /// <summary>Whether the purchased item is an app (a paid game) rather than an item inside one.</summary>
        public bool IsAppPurchase() => ItemType == AndroidAppItemType;
    }
}

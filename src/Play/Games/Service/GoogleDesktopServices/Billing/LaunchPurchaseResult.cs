namespace Google.Play.Games.Service.GoogleDesktopServices.Billing
{
    /// <summary>
    /// How a purchase flow launched through Google Desktop Services ended.
    /// </summary>
    public enum LaunchPurchaseResult
    {
        /// <summary>The purchase failed for a reason the billing service did not give.</summary>
        UnknownFailure = 0,

        /// <summary>The item was bought.</summary>
        Success = 1,

        /// <summary>The purchase did not happen.</summary>
        Failure = 2,

        /// <summary>The purchase flow did not answer in time.</summary>
        Timeout = 3,

        /// <summary>The user canceled the purchase.</summary>
        Canceled = 4,

        /// <summary>The account already owns the item.</summary>
        AlreadyOwned = 5,

        /// <summary>The account may not make the purchase.</summary>
        NotAuthorized = 6,

        /// <summary>The user canceled the purchase in the purchase window.</summary>
        UserCanceled = 7,

        /// <summary>The user closed the purchase window without choosing.</summary>
        UserDismissed = 8,

        /// <summary>The purchase was made and waits for its payment to clear.</summary>
        PaymentPending = 9,
    }
}

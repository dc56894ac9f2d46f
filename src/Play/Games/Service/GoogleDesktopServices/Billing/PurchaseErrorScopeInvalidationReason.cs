namespace Google.Play.Games.Service.GoogleDesktopServices.Billing
{
    /// <summary>
    /// Why a purchase was canceled because the scope it ran in ended; recorded as the descriptor
    /// of the purchase error event.
    /// </summary>
    public enum PurchaseErrorScopeInvalidationReason
    {
        /// <summary>The scope ended for another reason.</summary>
        Unknown = 0,

        /// <summary>The client process that asked for the purchase exited.</summary>
        ClientProcessExited = 1,

        /// <summary>The signed-in user or instance changed.</summary>
        UserContextChanged = 2,

        /// <summary>The account was removed or the client exited during an event-driven purchase.</summary>
        AccountRemovedOrClientProcessExitedWithEventDrivenPurchase = 3,

        /// <summary>The user signed out.</summary>
        UserLoggedOut = 4,
    }
}

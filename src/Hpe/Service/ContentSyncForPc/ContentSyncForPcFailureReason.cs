namespace Google.Hpe.Service.ContentSyncForPc
{
    /// <summary>
    /// Wrapping class for ContentSyncForPcFailureReason.
    /// </summary>
    public enum ContentSyncForPcFailureReason
    {
        /// <summary>
        /// Value zero is the default for an unset reason.
        /// </summary>
        Unknown = 0,
        InvalidAuthenticatedAccount = 1,
    }
}

namespace Google.Hpe.Service.SelfAuditing
{
    /// <summary>
    /// Defines the available client emulation quality tiers according to test results.
    /// The value of specific quality tiers is highly relevant, handle with care. Defines the number of distinct tiers that we have, for usage in retrieval of the tier from test results.
    /// </summary>
    public enum QualityTier
    {
        /// <summary>
        /// Numeric values are used when deriving the tier from test results; do not renumber.
        /// Unqualified is 99 so it stays apart from the ranked tiers.
        /// </summary>
        NotAvailable = 0,
        Certified = 1,
        HighQuality = 2,
        PlayableX86 = 3,
        PlayableArm = 4,
        Unqualified = 99,
    }
}

namespace Google.Hpe.Service.SelfAuditing
{
    /// <summary>
    /// Defines the status of the test.
    /// </summary>
    public enum TestStatus
    {
        /// <summary>
        /// Untested is zero, so it is the default for an unset status.
        /// </summary>
        Untested = 0,
        Passed = 1,
        Failed = 2,
        InternalError = 3,
    }
}

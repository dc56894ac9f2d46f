namespace Google.Hpe.Service.SystemSettings
{
    /// <summary>
    /// Defines the levels of available disk space.
    /// </summary>
    public enum AvailableDiskSpaceLevel
    {
        /// <summary>
        /// Values rise with scarcity: higher means less free disk space. Unknown is zero, the
        /// default.
        /// </summary>
        Unknown = 0,
        Normal = 1,
        Low = 2,
        Severe = 3,
        SevereNoAppSessions = 4,
        Critical = 5,
    }
}

namespace Google.Hpe.Utils
{
    /// <summary>
    /// A power state change of the machine, as reported by <see cref="ISystemEventsListener"/>.
    /// </summary>
    public enum SuspendResumeEvent
    {
        Unknown = 0,

        /// <summary>The machine is about to sleep or hibernate.</summary>
        Suspend = 1,

        /// <summary>The machine woke up.</summary>
        Resume = 2,
    }
}

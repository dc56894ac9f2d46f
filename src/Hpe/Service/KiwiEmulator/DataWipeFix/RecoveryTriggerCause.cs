namespace Google.Hpe.Service.KiwiEmulator.DataWipeFix
{
    /// <summary>
    /// What made the emulator's user data need recovery. The value is logged with the data wipe
    /// events.
    /// </summary>
    public enum RecoveryTriggerCause
    {
        /// <summary>The cause is not known.</summary>
        Unknown = 0,

        /// <summary>A modification of the guest system was detected.</summary>
        ModificationDetected = 1,

        /// <summary>A write to the VM failed, from a journaling failure.</summary>
        JornalingFailure = 2,

        /// <summary>Running in the VM failed, so apps can't be updated.</summary>
        AppUpdateRestricted = 3,

        /// <summary>Games are still waiting to be reinstalled after a wipe.</summary>
        PendingReinstall = 4,
    }
}

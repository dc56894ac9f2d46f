namespace Google.Hpe.Utils
{
    /// <summary>
    /// A lock state change of the user's session, as reported by
    /// <see cref="ISystemEventsListener"/>. <see cref="ScreenLocked"/> and
    /// <see cref="ScreenUnlocked"/> are other names of <see cref="Locked"/> and
    /// <see cref="Unlocked"/>; callers use both spellings.
    /// </summary>
    public enum LockUnlockScreenEvent
    {
        Unknown = 0,

        /// <summary>The session was locked.</summary>
        Locked = 1,

        /// <summary>The session was unlocked.</summary>
        Unlocked = 2,

        ScreenLocked = Locked,

        ScreenUnlocked = Unlocked,
    }
}

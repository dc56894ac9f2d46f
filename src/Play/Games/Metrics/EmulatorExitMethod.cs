namespace Google.Play.Games.Metrics;

/// <summary>
/// How the emulator process was brought to an end.
/// </summary>
public enum EmulatorExitMethod
{
    /// <summary>Not known, or the emulator has not exited.</summary>
    Unspecified,

    /// <summary>The guest was asked to power off through an ACPI shutdown.</summary>
    ACPI,

    /// <summary>The emulator was asked to quit as if by the user.</summary>
    Userquit,

    /// <summary>The emulator saved a snapshot and then exited.</summary>
    Snapshot,

    /// <summary>The emulator process was killed.</summary>
    Killed,
}

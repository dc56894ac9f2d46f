namespace Google.Play.Games.Metrics;

/// <summary>
/// How the emulator process was brought to exit, in the emulator exit events the service records.
/// </summary>
public enum EmulatorExitMethod
{
    /// <summary>Not known: the process exited on its own or the method was not recorded.</summary>
    Unspecified = 0,

    /// <summary>The guest was asked to power off (ACPI shutdown).</summary>
    ACPI = 1,

    /// <summary>The emulator was asked to quit as a user would.</summary>
    Userquit = 2,

    /// <summary>The emulator saved a snapshot and exited.</summary>
    Snapshot = 3,

    /// <summary>The process was killed.</summary>
    Killed = 4,
}

namespace Google.Play.Games.Service.OmahaUpdate;

/// <summary>
/// Whether an Omaha command (check or update) still runs or has ended.
/// </summary>
public enum OmahaAppCommandStatus
{
    /// <summary>The command runs; more states follow.</summary>
    Running = 0,

    /// <summary>The command ended; its exit code is final.</summary>
    Completed = 1,

    /// <summary>The command was stopped before it ended; its exit code is final.</summary>
    Aborted = 2,
}

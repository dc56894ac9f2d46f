namespace Google.Play.Games.Metrics;

/// <summary>
/// What a watched folder holds, in the disk usage the service records.
/// </summary>
public enum DiskArtifactType
{
    /// <summary>Not known.</summary>
    Unspecified = 0,

    /// <summary>The service's log folder.</summary>
    Logs = 1,

    /// <summary>The emulator's user data.</summary>
    UserData = 2,
}

namespace Google.Play.Games.HardwareAssessor;

/// <summary>
/// The kind of a storage drive of the machine, as Windows reports its media type.
/// </summary>
public enum DriveType
{
    /// <summary>Windows doesn't tell the media type.</summary>
    Unknown = 0,

    /// <summary>A spinning hard disk.</summary>
    Hdd = 1,

    /// <summary>A solid-state drive.</summary>
    Ssd = 2,
}

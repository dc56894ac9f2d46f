namespace Google.Play.Games.HardwareAssessor;

/// <summary>
/// The hardware of the machine that the assessment looked at.
/// </summary>
public sealed class SystemSpec
{
    /// <summary>The installed memory in MB.</summary>
    public int SystemMemoryMb { get; init; }

    /// <summary>The slowest kind among the machine's drives: a hard disk when there is one.</summary>
    public DriveType SlowestDriveType { get; init; }

    /// <summary>The physical processor cores, over all processors.</summary>
    public int NumPhysicalCores { get; init; }

    /// <summary>The logical processors (hardware threads).</summary>
    public int NumLogicalCores { get; init; }
}

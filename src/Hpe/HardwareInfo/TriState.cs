namespace Google.Hpe.HardwareInfo;

/// <summary>
/// A yes or no that may not be known.
/// </summary>
public enum TriState
{
    /// <summary>It could not be found out.</summary>
    Unknown,

    /// <summary>No.</summary>
    Off,

    /// <summary>Yes.</summary>
    On,

    /// <summary>Yes, under the name the Nexus code uses.</summary>
    TriTrue = On,
}

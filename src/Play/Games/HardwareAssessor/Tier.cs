namespace Google.Play.Games.HardwareAssessor;

/// <summary>
/// How well the machine can play games, from not supported up. Tiers are named two ways, by number (Tier1 to
/// Tier4) and by word (Low to Optimal); the words name the same tiers as the numbers, with Optimal above Tier4.
/// </summary>
public enum Tier
{
    /// <summary>Not assessed.</summary>
    Unknown = 0,

    /// <summary>The machine can't run the emulator.</summary>
    NotSupported = 1,

    /// <summary>The machine runs the emulator, below the recommended hardware.</summary>
    NotRecommended = 2,

    /// <summary>The lowest playable tier.</summary>
    Tier1 = 3,

    /// <summary>Tier1 by its word.</summary>
    Low = Tier1,

    /// <summary>The second playable tier.</summary>
    Tier2 = 4,

    /// <summary>Tier2 by its word.</summary>
    Medium = Tier2,

    /// <summary>The third playable tier.</summary>
    Tier3 = 5,

    /// <summary>Tier3 by its word.</summary>
    MediumHigh = Tier3,

    /// <summary>The fourth playable tier.</summary>
    Tier4 = 6,

    /// <summary>Tier4 by its word.</summary>
    High = Tier4,

    /// <summary>Tier4 by its medal.</summary>
    Gold = Tier4,

    /// <summary>The best tier, above Tier4.</summary>
    Optimal = 7,

    /// <summary>Optimal by another word.</summary>
    VeryHigh = Optimal,

    /// <summary>Optimal by its medal.</summary>
    Platinum = Optimal,
}

namespace Google.Play.Games.ReleaseInfo;

/// <summary>
/// The update channel an installation receives its versions from.
/// </summary>
public enum OmahaChannel
{
    /// <summary>The channel is not known.</summary>
    Unknown = 0,

    /// <summary>A developer's own build, not installed through the updater.</summary>
    Dev,

    /// <summary>A build of the main branch.</summary>
    Master,

    /// <summary>The public production channel.</summary>
    ProductionFang,

    /// <summary>The public beta channel.</summary>
    Beta,

    /// <summary>The public canary channel.</summary>
    Canary,

    /// <summary>The internal dogfood channel.</summary>
    Teamfood,

    /// <summary>Internal daily builds.</summary>
    InternalDaily,

    /// <summary>Internal weekly builds.</summary>
    InternalWeekly,

    /// <summary>Internal builds mirroring production.</summary>
    InternalProdMirror,

    /// <summary>Internal release candidates.</summary>
    InternalCandidate,

    /// <summary>Internal early access builds.</summary>
    InternalEarlyAccess,

    /// <summary>Internal experimental builds.</summary>
    InternalExperimental,

    /// <summary>Test installs of internal builds.</summary>
    TestingInternal,

    /// <summary>Test installs of internal daily builds.</summary>
    TestingInternalDaily,

    /// <summary>Test installs of production builds.</summary>
    TestingProd,

    /// <summary>Test installs of production daily builds.</summary>
    TestingProdDaily,
}

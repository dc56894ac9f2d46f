namespace Google.Play.Games.Metrics;

/// <summary>
/// The release channel the installed build came from, reported with metrics and crash reports.
/// </summary>
public enum ReleaseChannel
{
    Custom,
    FangNext,
    PaladinNext,
    TestingProd,
    TestingInternal,
    TestingProdDaily,
    ReleaseVerification,
    InternalDaily,
    InternalCandidate,
    InternalWeekly,
    InternalProdMirror,
    InternalEarlyAccess,
    Teamfood,
}

// Part of the stand-in for the certification test library (Google.Play.Games.Certification.Api), the
// maker's own game-certification test runner that drives a game on the emulator through adb; it can't be
// had here. The tiers a game can reach.
namespace Google.Play.Games.Certification.Api;

/// <summary>
/// The quality tiers of certification.
/// </summary>
public enum CertificationQualityTier
{
    NotAvailable,
    HighCertified,
    GoodQualified,
    PlayableX86,
    PlayableArm,
    Unqualified,
}

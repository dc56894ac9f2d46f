// Part of the stand-in for the certification test library (Google.Play.Games.Certification.Api), the
// maker's own game-certification test runner that drives a game on the emulator through adb; it can't be
// had here. The text that describes a tier.
namespace Google.Play.Games.Certification.Api;

/// <summary>
/// The text shown for a quality tier, beside a test (the tier it counts towards) or a game (the tier it reached).
/// </summary>
public static class CertificationQualityTierMessage
{
    public static string GetTestLevelQualityTierMessage(CertificationQualityTier tier) =>
        tier == CertificationQualityTier.NotAvailable ? "Counts towards no quality tier." : $"Counts towards {Name(tier)}.";

    public static string GetGameLevelQualityTierMessage(CertificationQualityTier tier) =>
        tier == CertificationQualityTier.NotAvailable ? "No quality tier is available." : $"Quality tier: {Name(tier)}.";

    private static string Name(CertificationQualityTier tier) => tier switch
    {
        CertificationQualityTier.HighCertified => "High (certified)",
        CertificationQualityTier.GoodQualified => "Good (qualified)",
        CertificationQualityTier.PlayableX86 => "Playable on x86",
        CertificationQualityTier.PlayableArm => "Playable on Arm",
        _ => "Unqualified",
    };
}

// Part of the stand-in for the certification test library (Google.Play.Games.Certification.Api), the
// maker's own game-certification test runner that drives a game on the emulator through adb; it can't be
// had here. One test of a config.
namespace Google.Play.Games.Certification.Api;

/// <summary>
/// A certification test: its unique name, what it checks, and the tier a pass of it counts towards.
/// </summary>
public record CertificationTest(string Name, string Description, CertificationQualityTier QualityTier);

// Part of the stand-in for the certification test library (Google.Play.Games.Certification.Api), the
// maker's own game-certification test runner that drives a game on the emulator through adb; it can't be
// had here. How one test ended.
namespace Google.Play.Games.Certification.Api;

/// <summary>
/// How a certification test ended.
/// </summary>
public enum CertificationTestStatus
{
    TestPass,
    TestFail,
    TestInternalError,
}

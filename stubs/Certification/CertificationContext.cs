// Part of the stand-in for the certification test library (Google.Play.Games.Certification.Api), the
// maker's own game-certification test runner that drives a game on the emulator through adb; it can't be
// had here. What a test run needs: the adb program that reaches the emulator, who runs the tests, and the
// test config.
namespace Google.Play.Games.Certification.Api;

/// <summary>
/// The setting a certification manager is created for.
/// </summary>
public record CertificationContext(string AdbExecutable, CertificationClientType ClientType,
    CertificationTestConfig TestConfig);

// Part of the stand-in for the certification test library (Google.Play.Games.Certification.Api), the
// maker's own game-certification test runner that drives a game on the emulator through adb; it can't be
// had here. Who runs the tests.
namespace Google.Play.Games.Certification.Api;

/// <summary>
/// The kind of client that runs certification tests.
/// </summary>
public enum CertificationClientType
{
    DevSelfAudit,
}

// Part of the stand-in for the certification test library (Google.Play.Games.Certification.Api), the
// maker's own game-certification test runner that drives a game on the emulator through adb; it can't be
// had here. A named set of tests to run.
namespace Google.Play.Games.Certification.Api;

/// <summary>
/// A certification test config: its name and the path it is read from.
/// </summary>
public record CertificationTestConfig(string Name, string Path);

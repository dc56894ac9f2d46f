// Part of the stand-in for the certification test library (Google.Play.Games.Certification.Api), the
// maker's own game-certification test runner that drives a game on the emulator through adb; it can't be
// had here. The results of one run on a game.
using System.Collections.Generic;

namespace Google.Play.Games.Certification.Api;

/// <summary>
/// The results of the certification tests run on one game.
/// </summary>
public record CertificationGameResult(IReadOnlyList<CertificationTestResult> CertificationTestResults);

// Part of the stand-in for the certification test library (Google.Play.Games.Certification.Api), the
// maker's own game-certification test runner that drives a game on the emulator through adb; it can't be
// had here. The result of one test.
using System;

namespace Google.Play.Games.Certification.Api;

/// <summary>
/// The result of one certification test run on a game.
/// </summary>
public record CertificationTestResult(CertificationTest Test, CertificationTestStatus Status, string ResultSummary,
    string ResultDetail, DateTime StartTime, DateTime EndTime);

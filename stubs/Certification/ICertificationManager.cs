// Part of the stand-in for the certification test library (Google.Play.Games.Certification.Api), the
// maker's own game-certification test runner that drives a game on the emulator through adb; it can't be
// had here. Lists and runs certification tests and derives a game's quality tier from their results.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Google.Play.Games.Certification.Api;

/// <summary>
/// Lists the certification tests, runs chosen ones on a game, and derives the game's tier from their results.
/// </summary>
public interface ICertificationManager
{
    IReadOnlyList<CertificationTest> ListTests();

    Task<CertificationGameResult?> RunTestsAsync(string gamePackageName, IList<CertificationTest> tests);

    CertificationQualityTier GetGameTier(IReadOnlyList<CertificationTestResult> testResults);
}

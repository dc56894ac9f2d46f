// Part of the stand-in for the certification test library (Google.Play.Games.Certification.Api), the
// maker's own game-certification test runner that drives a game on the emulator through adb; it can't be
// had here. With no test runner there are no test configs and no tests: a run reports that no test ran, and
// no result earns a tier, so every game's tier is NotAvailable. Nothing is ever reported as passed.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Google.Play.Games.Certification.Api;

/// <summary>
/// An <see cref="ICertificationManager"/> without a test runner: no tests, no results, no tier.
/// </summary>
public sealed class CertificationManager : ICertificationManager
{
    private CertificationManager()
    {
    }

    /// <summary>
    /// The test configs installed with the test runner: none here.
    /// </summary>
    public static IReadOnlyList<CertificationTestConfig> ListTestConfigs() => Array.Empty<CertificationTestConfig>();

    public static Task<ICertificationManager> CreateInstanceAsync(CertificationContext context) =>
        Task.FromResult<ICertificationManager>(new CertificationManager());

    public IReadOnlyList<CertificationTest> ListTests() => Array.Empty<CertificationTest>();

    public Task<CertificationGameResult?> RunTestsAsync(string gamePackageName, IList<CertificationTest> tests) =>
        Task.FromResult<CertificationGameResult?>(new CertificationGameResult(Array.Empty<CertificationTestResult>()));

    public CertificationQualityTier GetGameTier(IReadOnlyList<CertificationTestResult> testResults) =>
        CertificationQualityTier.NotAvailable;
}

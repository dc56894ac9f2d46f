using Google.Hpe.Service.AppSession;
using Google.Hpe.Service.SelfAuditing;
using Google.Hpe.Service.Tests.Support;
using Google.Play.Games.Certification.Api;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.UI;
using Xunit;

namespace Google.Hpe.Service.Tests.SelfAuditing;

public class DeveloperSelfAuditControllerTests
{
    /// <summary>Lists two tests; a run passes the first and fails the second; keeps the results it is asked to tier.</summary>
    private sealed class TwoTestManager : ICertificationManager
    {
        public readonly List<CertificationTest> Tests = new()
        {
            new("boots", "", CertificationQualityTier.HighCertified),
            new("renders", "", CertificationQualityTier.GoodQualified),
        };

        public IReadOnlyList<CertificationTestResult>? TieredResults;

        public IReadOnlyList<CertificationTest> ListTests() => Tests;

        public Task<CertificationGameResult?> RunTestsAsync(string gamePackageName, IList<CertificationTest> tests) =>
            Task.FromResult<CertificationGameResult?>(new CertificationGameResult(tests.Select(test =>
                new CertificationTestResult(test, test == Tests[0] ? CertificationTestStatus.TestPass
                    : CertificationTestStatus.TestFail, "", "", DateTime.Now, DateTime.Now)).ToList()));

        public CertificationQualityTier GetGameTier(IReadOnlyList<CertificationTestResult> testResults)
        {
            TieredResults = testResults;
            return CertificationQualityTier.GoodQualified;
        }
    }

    [Fact]
    public async Task RunsTheNamedTestsRecordsWhichPassedAndTiersTheOutcome()
    {
        var manager = new TwoTestManager();
        var recorder = CallRecorder.Of<IRecorderLogger>();
        IDeveloperSelfAuditController controller = new DeveloperSelfAuditController(recorder,
            CallRecorder.Of<IDevAppMonitorModule>(), CallRecorder.Of<IDialogService>(), manager);

        // An unknown name is dropped.
        var outcome = await controller.RunTestsAsync("com.game", new HashSet<string> { "boots", "renders", "gone" });

        Assert.Equal(new[] { ("boots", TestStatus.Passed), ("renders", TestStatus.Failed) },
            outcome.TestOutcomes.Select(o => (o.Id, o.Status)));
        var end = (RecordDetails)CallRecorder.Of(recorder).Calls
            .Single(c => Equals(c.Args[0], PlayAppServicesSpec.SelfAuditUseEnd)).Args[1]!;
        Assert.Equal(new[] { true, false }, end.SelfAuditExecutionDetails.TestResults.Select(r => r.DidPass));
        Assert.Equal("com.game", end.PackageDetails.PackageName);
        Assert.Equal(1, controller.UniqueGameCombinationsCount);

        var tier = controller.GetGameTier(outcome);

        Assert.Equal(QualityTier.HighQuality, tier.QualityTier);
        Assert.Equal(new[] { CertificationTestStatus.TestPass, CertificationTestStatus.TestFail },
            manager.TieredResults!.Select(r => r.Status));
    }
}

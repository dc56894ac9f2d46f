/*
 * Runs certification tests against a game package for a developer and turns the results into the
 * service's own outcome and quality-tier types. RunTestsAsync logs a start event and picks the
 * requested tests from the certification manager's list. It runs them through
 * TestAndTransformAsync, then LogOutcomes logs an end event and records the package and version in
 * a list. That list lasts as long as the controller, until ClearTrackedGameCombinations empties
 * it. GetGameTier turns outcomes back into certification results to ask the manager for a tier,
 * and all enum mapping goes through the static translation sets at the bottom.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Google.Hpe.Service.AppSession;
using Google.Hpe.Utils;
using Google.Play.Games.Certification.Api;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.UI;
using Google.Play.Games.Service.Resources;

namespace Google.Hpe.Service.SelfAuditing
{
    public sealed class DeveloperSelfAuditController : IDeveloperSelfAuditController
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly IRecorderLogger _recorder;
        private readonly IDevAppMonitorModule _devAppMonitorModule;
        private readonly IDialogService _dialogService;
        private readonly ICertificationManager _testManager;

        /// <summary>
        /// Holds one entry per package and version code pair seen after a test run, added only when
        /// Contains finds no equal entry, so its count is what UniqueGameCombinationsCount reports.
        /// </summary>
        private readonly List<PackageDetails> _testedGameCombinations = new();

        internal DeveloperSelfAuditController(IRecorderLogger recorder,
            IDevAppMonitorModule devAppMonitorModule, IDialogService dialogService,
            ICertificationManager certificationManager)
        {
            _recorder = Require.NotNull(recorder);
            _devAppMonitorModule = Require.NotNull(devAppMonitorModule);
            _dialogService = Require.NotNull(dialogService);
            _testManager = Require.NotNull(certificationManager);
        }

        /// <summary>
        /// Uses the test name as both of the first two TestDescription arguments, maps the tier
        /// through the translation set and attaches the manager's test-level tier message; the
        /// Select is lazy, so mapping happens when the caller enumerates.
        /// </summary>
        public IEnumerable<TestDescription> ListTests()
        {
            _log.Info($"Retrieving available certification tests.");
            return _testManager.ListTests().Select(entry => new TestDescription(entry.Name, entry.Name,
                entry.Description, TransformQualityTier(entry.QualityTier),
                CertificationQualityTierMessage.GetTestLevelQualityTierMessage(entry.QualityTier)));
        }

        /// <summary>
        /// The version code is read from the app monitor at call time rather than passed in.
        /// Requested names that match no listed test are dropped without notice, so an empty or
        /// wholly unknown set still runs with an empty test list and logs both start and end
        /// events.
        /// </summary>
        public async Task<GameTestingOutcome> RunTestsAsync(string gamePackageName,
            HashSet<string> testsToExecute)
        {
            var versionCode = RetrieveVersionCode();

            _log.Info($"Running tests for {gamePackageName} version {versionCode}.");

            // The same PackageDetails goes into the start event, the end event and the tracked
            // list.
            var gamePackageDetails = new PackageDetails
            {
                PackageName = gamePackageName,
                VersionCode = (int) versionCode
            };
            // Log SelfAudit start event.
            _recorder.LogInstantEvent(PlayAppServicesSpec.SelfAuditUseStart, new RecordDetails { PackageDetails = gamePackageDetails });

            // Transform ids to executable tests before moving on.
            var internalTests = _testManager.ListTests().Where(t => testsToExecute.Contains(t.Name)).ToList();

            _log.Debug($"Transformed ids to {internalTests.Count} executable tests; starting tests.");

            // Run tests and log results.
            var outcomes = await TestAndTransformAsync(gamePackageName, internalTests);
            // Called after every run, including one that produced an empty outcome, so each start
            // event is paired with an end event.
            LogOutcomes(gamePackageDetails, outcomes);

            return outcomes;
        }

        /// <summary>
        /// A thrown exception is logged and shown in a dialog, which is awaited before going on;
        /// result then stays null and falls into the null branch, so the caller gets an empty
        /// outcome instead of the exception.
        /// </summary>
        private async Task<GameTestingOutcome> TestAndTransformAsync(string gamePackageName,
            IList<CertificationTest> internalTests)
        {
            CertificationGameResult? result = null;
            try
            {
                result = await _testManager.RunTestsAsync(gamePackageName, internalTests);
            }
            catch (Exception exception)
            {
                string message = "Exception encountered when running certification tests";
                _log.Error($"{message} for the package: {gamePackageName}. {exception.Message}");
                await _dialogService.ShowThemedDialogAsync(new DialogModel
                {
                    Body = $"Failed to run certification tests for the package: {gamePackageName}",
                    PrimaryAction = StringResources.GenericYesButtonText,
                });
            }

            // Reached both when the manager returns null and after a caught exception, so this
            // error log appears in both cases.
            if (result is null)
            {
                _log.Error($"Certification testing returned null result."); 
                return new GameTestingOutcome(new List<TestOutcome>());
            }

            // Each outcome keeps the test name as its id, which GetGameTier later uses to find the
            // test again.
            return new GameTestingOutcome(result.CertificationTestResults.Select(testResult =>
                    new TestOutcome(testResult.Test.Name,
                        TransformTestStatus(testResult.Status),
                        testResult.ResultSummary, testResult.ResultDetail, testResult.EndTime))
                .ToList());
        }

        /// <summary>
        /// Linear search of the translation set: HighCertified yields Certified, GoodQualified
        /// yields HighQuality, and a tier missing from the set falls back to NotAvailable.
        /// </summary>
        private QualityTier TransformQualityTier(CertificationQualityTier testQualityTier)
        {
            return _qualityTranslations.FirstOrDefault(translation =>
                translation.CertificationQualityTier == testQualityTier)?.QualityTier
                   ?? QualityTier.NotAvailable;
        }

        private CertificationQualityTier TransformQualityTier(QualityTier testQualityTier)
        {
            return _qualityTranslations.FirstOrDefault(translation =>
                       translation.QualityTier == testQualityTier)?.CertificationQualityTier
                   ?? CertificationQualityTier.NotAvailable;
        }

        /// <summary>
        /// An unlisted certification status is reported as InternalError, so an unknown status
        /// never shows up as Passed.
        /// </summary>
        private static TestStatus TransformTestStatus(CertificationTestStatus inputStatus)
        {
            return _statusTranslations.FirstOrDefault(translation => translation.CertificationTestStatus ==
                                                                     inputStatus)?.TestStatus ?? TestStatus.InternalError;
        }

        /// <summary>
        /// Reverse lookup used by GetGameTier; an unlisted status becomes TestInternalError.
        /// </summary>
        private static CertificationTestStatus TransformTestStatus(TestStatus inputStatus)
        {
            return _statusTranslations.FirstOrDefault(translation =>
                    translation.TestStatus == inputStatus)?.CertificationTestStatus ??
                CertificationTestStatus.TestInternalError;
        }

        private void LogOutcomes(PackageDetails gamePackageDetails, GameTestingOutcome gameTestingOutcome)
        {
            var selfAuditExecutionDetails = new SelfAuditExecutionDetails();
            // Only Passed counts as a pass, so Failed and InternalError outcomes both log DidPass
            // as false.
            selfAuditExecutionDetails.TestResults.Add(gameTestingOutcome.TestOutcomes.Select(outcome =>
                new SelfAuditTestDetails
                {
                    TestId = outcome.Id,
                    DidPass = outcome.Status.Equals(TestStatus.Passed)
                }));

            // Log SelfAudit outcomes.
            _recorder.LogInstantEvent(PlayAppServicesSpec.SelfAuditUseEnd, new RecordDetails {
                SelfAuditExecutionDetails = selfAuditExecutionDetails,
                PackageDetails = gamePackageDetails
            });

            TrackTestedPackageDetails(gamePackageDetails);
        }

        /// <summary>
        /// Rebuilds certification results from outcomes, using the completion time for both time
        /// arguments. An outcome id that matches no listed test makes First throw while this list
        /// is built, before the try, so that exception reaches the caller; only failures inside the
        /// manager's GetGameTier become NotAvailable.
        /// </summary>
        public QualityTierPair GetGameTier(GameTestingOutcome gameTestingOutcome)
        {
            var certificationTests = _testManager.ListTests();
            // ToList forces every conversion here, so any First failure surfaces at this
            // statement.
            var certificationTestResults = gameTestingOutcome.TestOutcomes.ToList().Select(
                testOutcome => new CertificationTestResult(
                    certificationTests.First(test => test.Name == testOutcome.Id),
                    TransformTestStatus(testOutcome.Status),
                    testOutcome.Summary,
                    testOutcome.DetailedExplanation,
                    testOutcome.CompletionTime.LocalDateTime,
                    testOutcome.CompletionTime.LocalDateTime)).ToList();
            try
            {
                var certificationTier =
                    _testManager.GetGameTier(certificationTestResults);
                return new QualityTierPair(TransformQualityTier(certificationTier),
                    CertificationQualityTierMessage.GetGameLevelQualityTierMessage(
                        certificationTier));
            }
            catch (Exception e)
            {
                // The fallback pair uses the NotAvailable tier together with its matching
                // game-level message.
                _log.Error($"Failed while retrieving GameTier. {e}");
                return new QualityTierPair(QualityTier.NotAvailable,
                    CertificationQualityTierMessage.GetGameLevelQualityTierMessage(
                        CertificationQualityTier.NotAvailable));
            }
        }

        private long RetrieveVersionCode()
        {
            return _devAppMonitorModule.CurrentPackageVersionCode;
        }

        /// <summary>
        /// Contains relies on whatever equality PackageDetails defines; the count is logged whether
        /// or not a new pair was added.
        /// </summary>
        private void TrackTestedPackageDetails(PackageDetails packageDetails)
        {
            if (!_testedGameCombinations.Contains(packageDetails))
            {
                _log.Debug($"Tracking new package and version combination:{packageDetails}");
                _testedGameCombinations.Add(packageDetails);
            }

            _log.Debug($"Unique combinations being tracked: {_testedGameCombinations.Count}.");
        }

        /// <summary>
        /// Returns the unique count of game testing pairings.
        /// Note that if a version is upgraded or downgraded after being tested, but before
        /// a survey is sent, that will be tracked as a unique pairing.
        /// </summary>
        /// <returns>The number of unique game package + version code pairings.</returns>
        int IDeveloperSelfAuditController.UniqueGameCombinationsCount => _testedGameCombinations.Count;

        /// <summary>
        /// Called when the self-audit window closes, so the unique count restarts for each window
        /// session.
        /// </summary>
        void IDeveloperSelfAuditController.ClearTrackedGameCombinations()
        {
            _testedGameCombinations.Clear();
        }

        private record QualityTranslation(CertificationQualityTier CertificationQualityTier, QualityTier QualityTier);

        private record TestStatusTranslation(CertificationTestStatus CertificationTestStatus, TestStatus TestStatus);

        private record TestedGameCombination(string Package, int VersionCode);

        /// <summary>
        /// Each tier appears in exactly one pair on each side, so both lookup directions give a
        /// single answer.
        /// </summary>
        private static readonly HashSet<QualityTranslation> _qualityTranslations = new()
        {
            new QualityTranslation(CertificationQualityTier.HighCertified, QualityTier.Certified),
            new QualityTranslation(CertificationQualityTier.GoodQualified, QualityTier.HighQuality),
            new QualityTranslation(CertificationQualityTier.Unqualified, QualityTier.Unqualified),
            new QualityTranslation(CertificationQualityTier.PlayableX86, QualityTier.PlayableX86),
            new QualityTranslation(CertificationQualityTier.PlayableArm, QualityTier.PlayableArm),
            new QualityTranslation(CertificationQualityTier.NotAvailable, QualityTier.NotAvailable)
        };

        /// <summary>
        /// Three pairs, one per status on each side, read in both directions by
        /// TransformTestStatus.
        /// </summary>
        private static readonly HashSet<TestStatusTranslation> _statusTranslations = new()
        {
            new TestStatusTranslation(CertificationTestStatus.TestPass, TestStatus.Passed),
            new TestStatusTranslation(CertificationTestStatus.TestFail, TestStatus.Failed),
            new TestStatusTranslation(CertificationTestStatus.TestInternalError, TestStatus.InternalError)
        };
    }
}

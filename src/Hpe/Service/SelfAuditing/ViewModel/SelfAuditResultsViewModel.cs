/*
 * Holds the list of self-audit tests shown in the results panel and applies test outcomes to it.
 * DisplayAvailableTests stores the test descriptions and rebuilds one selected SelfAuditViewEntry
 * per test. ClearTestResults rebuilds from the same stored descriptions, which discards earlier
 * results and resets every entry to selected. ProcessResults writes each outcome onto the selected
 * entry whose Name matches the outcome's Id, and it updates two counters that the parent reads
 * when the window closes.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using Google.Play.Games.Logging;
using Google.Play.Games.WpfUtils.ViewModels;

namespace Google.Hpe.Service.SelfAuditing.ViewModel
{
    internal class SelfAuditResultsViewModel : BindableBase
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        /// <summary>
        /// Handed to every entry created in PopulateTestsViewState. Entries call it whenever their
        /// selection is set.
        /// </summary>
        internal ISelfAuditResultViewDelegate ResultViewDelegate { get; set; }
        /// <summary>
        /// Kept so that ClearTestResults can rebuild the entries without asking for the tests
        /// again.
        /// </summary>
        private List<TestDescription> _availableTests = new List<TestDescription>();

        private ObservableCollection<SelfAuditViewEntry> _auditState = new ObservableCollection<SelfAuditViewEntry>();

        private bool _allowTestSelection = true;

        public SelfAuditResultsViewModel(ISelfAuditResultViewDelegate resultViewDelegate)
        {
            ResultViewDelegate = resultViewDelegate;
        }

        // Number of individual test-results displayed to user. +1 for each test-result.
        internal int IndividualResultsCount { get; private set; }

        // Number of test-executions displayed to user. +1 each time tests are executed.
        internal int ProcessedResultsCount { get; private set; }

        public ObservableCollection<SelfAuditViewEntry> AuditStateList
        {
            get => _auditState;
            // Replacing the whole collection goes through SetProperty so that a bound view picks
            // up the new instance.
            internal set => SetProperty(ref _auditState, value);
        }

        public bool AllowTestSelection
        {
            get => _allowTestSelection;
            internal set
            {
                // Logged even when the value did not change, because SetProperty's result is
                // ignored.
                SetProperty(ref _allowTestSelection, value);
                _log.Debug($"Allowing test selection: {_allowTestSelection}.");
            }
        }

        public void DisplayAvailableTests(IEnumerable<TestDescription> tests)
        {
            // ToList takes a snapshot, so later changes to the caller's sequence do not show up in
            // the view.
            _availableTests = tests.ToList();
            _log.Debug($"Updating to display {_availableTests.Count} tests details.");
            PopulateTestsViewState();
        }

        public void ProcessResults(IEnumerable<TestOutcome> outcomes)
        {
            // ToDictionary throws ArgumentException if two outcomes share an Id, and it does so
            // before any counter or entry is updated.
            IDictionary<string, TestOutcome> resultDictionary = outcomes.ToDictionary(o => o.Id, o => o);
            _log.Debug($"Received Self-Audit results for {resultDictionary.Count} tests.");
            // Counts every received outcome, including ones with no matching or selected entry.
            // For example, three outcomes add three here, while ProcessedResultsCount rises by
            // one.
            IndividualResultsCount += resultDictionary.Count;

            foreach (SelfAuditViewEntry viewEntry in AuditStateList)
            {
                // The outcome Id is matched against the entry Name, which holds the test Title.
                // Unselected entries keep their previous result.
                if (viewEntry.Selected && resultDictionary.TryGetValue(viewEntry.Name, out TestOutcome testOutcome))
                {
                    viewEntry.ResultStatus = testOutcome.Status;
                    viewEntry.LatestResultDescription(testOutcome.Summary, testOutcome.DetailedExplanation);
                    viewEntry.LastExecutedDateTime = testOutcome.CompletionTime;
                }
            }

            ProcessedResultsCount+=1;
        }

        public void ClearTestResults()
        {
            PopulateTestsViewState();
        }

        private void PopulateTestsViewState()
        {
            // A fresh collection replaces the old one, so no result, time or selection carries
            // over from the earlier entries.
            AuditStateList = new ObservableCollection<SelfAuditViewEntry>();
            foreach (TestDescription availableTest in _availableTests)
            {
                // Each entry is created with selection set to true, and its constructor therefore
                // calls ResultViewDelegate.TestSelectionChanged.
                AuditStateList.Add(new SelfAuditViewEntry(
                    availableTest.Title,
                    availableTest.Description,
                    availableTest.QualityTierMessage,
                    true,
                    ResultViewDelegate));
            }
        }
    }
}

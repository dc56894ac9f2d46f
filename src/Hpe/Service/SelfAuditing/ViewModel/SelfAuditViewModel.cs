/*
 * Backs the self-audit window by tying an execution panel model and a results panel model
 * together. Two nested delegate classes call back into this parent on behalf of those models. The
 * constructor loads the test list into the results model and starts a background loop that passes
 * third-party app list changes to the execution model until the window closes. Running tests locks
 * selection, asks the controller to run the selected test names for the chosen package, and pushes
 * the outcomes into the results model. It then recomputes the game tier from every entry that has
 * a result. OnWindowClose reports the session counters to the supplied callback and stops the
 * background loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

using Google.Hpe.Service.AppSession;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.UI;
using Google.Play.Games.WpfUtils.ViewModels;

using Path = System.IO.Path;

namespace Google.Hpe.Service.SelfAuditing.ViewModel
{
    /*========================================================================
     * ServiceLib: Self-audit ViewModel
     *
     * Provides the backend of the XAML-based SelfAudit window in ServiceUI.
     * The logic is segmented into two sub-models, one for the tests execution
     * view, and one for the results view.
     *
     * The ViewModel is part of the MVVM (Model-View-ViewModel) programming
     * paradigm; notably, this represents the "ViewModel" bit. Refer to the
     * bottom of the file for the delegate-paradigm that forms the View-->
     * ViewModel portion of the chain.
     ========================================================================*/

    internal class SelfAuditViewModel : BindableBase
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        /// <summary>
        /// Used only as the owner of the save dialog. SetParentWindow keeps the first non-null
        /// window it is given.
        /// </summary>
        private Window _parentWindow;

        private readonly IDeveloperSelfAuditController _auditController;
        private readonly IDialogService _dialogService;

        private readonly Action<SelfAuditTestSessionDetails> _onCloseAction;

        public SelfAuditExecutionViewModel ExecutionViewModel { get; }
        public SelfAuditResultsViewModel ResultsViewModel { get; }

        /// <summary>
        /// Cancelled in OnWindowClose to end the package-list observation loop.
        /// </summary>
        private readonly CancellationTokenSource _closedTokenSource = new CancellationTokenSource();

        // ReSharper disable once UnusedMember.Global
        public SelfAuditViewModel(
            IDeveloperSelfAuditController controller,
            IDialogService dialogService,
            IStateObservable<ThirdPartyAppsState> thirdPartyAppsStateObservable,
            IBattlestarEnvironment battlestarEnvironment,
            Action<SelfAuditTestSessionDetails> onCloseAction)
        {
            _auditController = Require.NotNull(controller);
            _dialogService = Require.NotNull(dialogService);
            _onCloseAction = Require.NotNull(onCloseAction);

            // Bind child models via delegates
            ResultViewDelegate resultViewDelegate = new ResultViewDelegate(this);
            // The delegates are created before the child models because each child model takes its
            // delegate in its constructor.
            ExecutionViewDelegate executionViewDelegate = new ExecutionViewDelegate(this, battlestarEnvironment);

            ExecutionViewModel = new SelfAuditExecutionViewModel(executionViewDelegate);
            ResultsViewModel = new SelfAuditResultsViewModel(resultViewDelegate);

            // Runs after both child models exist, because it writes into both of them.
            InitializeState(thirdPartyAppsStateObservable);
        }

        private void InitializeState(IStateObservable<ThirdPartyAppsState> thirdPartyAppsStateObservable)
        {
            IEnumerable<TestDescription> tests = _auditController.ListTests();
            ResultsViewModel.DisplayAvailableTests(tests);

            // Runs without being awaited: the loop continues until the token is cancelled, and its
            // task is not observed here.
            _ = ObservePackageListAsync();

            async Task ObservePackageListAsync()
            {
                await foreach (ThirdPartyAppsState thirdPartyAppsState in thirdPartyAppsStateObservable.AllChangesAsync(_closedTokenSource.Token))
                {
                    ExecutionViewModel.OnPackageListChanged(thirdPartyAppsState);
                }
            }
        }

        public void SetParentWindow(Window window)
        {
            // Later calls are ignored, so the dialog owner stays the first window that was set.
            if (null != _parentWindow)
            {
                _log.Debug($"Parent window has already been set for Self Audit view model.");
                return;
            }

            _parentWindow = window;
        }

        public void OnWindowClose()
        {
            SelfAuditTestSessionDetails sessionDetails = new SelfAuditTestSessionDetails
            {
                CompletedTestExecutions = ResultsViewModel.ProcessedResultsCount,
                TestsExecuted = ResultsViewModel.IndividualResultsCount,
                UniquePackagesTested = ExecutionViewModel.PackagesTestedCount,
                UniqueBinariesTested = _auditController.UniqueGameCombinationsCount
            };

            // The callback runs before cancellation, so it sees the counters as they stand at
            // close.
            _onCloseAction(sessionDetails);

            // Stops the observation loop. The source is disposed right after, and Cancel on a
            // disposed source throws, so OnWindowClose must run only once.
            _closedTokenSource.Cancel();
            _closedTokenSource.Dispose();

            // Drops the execution model's link back to this view model.
            ExecutionViewModel.ExecutionViewDelegate = null;
        }

        private async Task RunAuditsAsync()
        {
            string gamePackage = ExecutionViewModel.GamePackage;
            HashSet<string> tests = GetTestIdsToRun();

            _log.Debug($"Executing tests for {gamePackage} with ids: {string.Join(", ", tests)}");

            try
            {
                // Selection is locked while tests run, so the chosen set cannot change mid-run.
                // The finally block unlocks it even if the run throws.
                ResultsViewModel.AllowTestSelection = false;
                GameTestingOutcome gameTestingOutcome = await _auditController.RunTestsAsync(gamePackage, tests);
                ResultsViewModel.ProcessResults(gameTestingOutcome.TestOutcomes);
                // The tier is computed from all entries that have a result, not only this run's
                // outcomes. Unselected entries therefore keep counting with their earlier results
                // until ClearTestResults resets them.
                GameTestingOutcome gameTestOutcome = new GameTestingOutcome(GetTestOutcomes());
                ExecutionViewModel.GameQualityTierPair = _auditController.GetGameTier(gameTestOutcome);
                string logMessage = $"Game tier was measured at: {ExecutionViewModel.GameQualityTierPair.QualityTier}, "
                                    + ExecutionViewModel.GameQualityTierPair.QualityTierMessage;

                _log.Debug($"{logMessage}");
            }
            finally
            {
                ExecutionViewModel.OnTestsExecuted();
                ResultsViewModel.AllowTestSelection = true;
            }
        }

        private HashSet<string> GetTestIdsToRun()
        {
            // Uses the entry Name, which the results model fills from each test's Title. The set
            // drops duplicate names.
            return ResultsViewModel.AuditStateList.Where(entry => entry.Selected).Select(x => x.Name).ToHashSet();
        }

        private List<TestOutcome> GetTestOutcomes()
        {
            // Untested entries are left out, so they have no effect on the tier.
            return ResultsViewModel.AuditStateList
                .Where(entry => TestStatus.Untested != entry.ResultStatus)
                .Select(TranslateSelfAuditViewEntryToTestOutcome)
                .ToList();
        }

        private TestOutcome TranslateSelfAuditViewEntryToTestOutcome(SelfAuditViewEntry entry)
        {
            // Both text arguments are filled with the entry's TestDetails. The displayed result
            // description is not carried over.
            return new TestOutcome(
                entry.Name,
                entry.ResultStatus,
                entry.TestDetails,
                entry.TestDetails,
                entry.LastExecutedDateTime);
        }

        /// <summary>
        /// Handles events surfaced from the results panel delegate
        /// </summary>
        private class ResultViewDelegate : ISelfAuditResultViewDelegate
        {
            private readonly SelfAuditViewModel _parentViewModel;

            public ResultViewDelegate(SelfAuditViewModel parent)
            {
                _parentViewModel = parent;
            }

            public void TestSelectionChanged()
            {
                // True when no entry is selected. It is recomputed from the full list on every
                // selection change.
                _parentViewModel.ExecutionViewModel.NoTestsAreSelected = _parentViewModel.GetTestIdsToRun().Count == 0;
            }
        }

        /// <summary>
        /// Handles events surfaced from the execution panel delegate
        /// </summary>
        private class ExecutionViewDelegate : ISelfAuditExecutionViewDelegate
        {
            /// <summary>
            /// Folder under LocalAppDataDir that the save dialog offers as its starting location.
            /// </summary>
            private const string DefaultDirectoryName = "Game Readiness Reports";
            private const string DefaultExtension = "txt";

            private readonly SelfAuditViewModel _parentViewModel;
            private readonly IBattlestarEnvironment _battlestarEnvironment;

            public ExecutionViewDelegate(
                SelfAuditViewModel parent,
                IBattlestarEnvironment battlestarEnvironment)
            {
                _parentViewModel = parent;
                _battlestarEnvironment = battlestarEnvironment;

                // Created once per delegate, so the view binds to a single command instance.
                ExportResultsCommand = new RelayCommand(ExportResultsAsync);
            }

            public Task ExecuteTestsAsync()
            {
                // Hands the work to the parent, so the run uses the parent's controller and both
                // child models.
                return _parentViewModel.RunAuditsAsync();
            }

            public void TestContextChanged()
            {
                // A changed test context rebuilds all entries, which drops their results and
                // selects every test again.
                _parentViewModel.ResultsViewModel.ClearTestResults();
            }

            public RelayCommand ExportResultsCommand { get; }

            private async Task ExportResultsAsync()
            {
                // The report text is built before the dialog opens, so it reflects the state at
                // the moment the export was started.
                string reportString = ResultWriter.WriteResult(
                    _parentViewModel.ExecutionViewModel.GamePackage,
                    _parentViewModel.ResultsViewModel.AuditStateList,
                    _parentViewModel.ExecutionViewModel.GameQualityTierPair);
                SaveFileDialogContext saveOptions = new SaveFileDialogContext(
                    "Game Readiness Report For " + _parentViewModel.ExecutionViewModel.GamePackage,
                    Path.Combine(_battlestarEnvironment.LocalAppDataDir, DefaultDirectoryName),
                    DefaultExtension,
                    true,
                    true,
                    _parentViewModel._parentWindow);

                string exportLocation = await _parentViewModel._dialogService.ShowSaveFileDialogAsync(saveOptions);
                // A null or blank path is taken as the user cancelling, and nothing is written.
                if (string.IsNullOrWhiteSpace(exportLocation))
                {
                    _log.Debug($"Save dialog was cancelled.");
                    return;
                }

                try
                {
                    // Overwrites any existing file at the chosen path.
                    System.IO.File.WriteAllText(exportLocation, reportString);
                }
                catch (Exception e)
                {
                    // Failures while writing are logged and not rethrown.
                    _log.Error($"Failed to export report. {e}");
                }
            }
        }
    }
}

/*
 * Decides whether self-audit tests may run for a chosen installed package, and hands each run to a
 * view delegate. Package list updates fill PackageList and pick a default package when none is
 * set. Changing the package resets the quality tier and tells the delegate that the test context
 * changed. AllowExecutingTests is recomputed whenever the package, the test selection or the
 * running flag changes. A run claims the running flag, and only OnTestsExecuted clears it, so that
 * call must follow each run before another can start.
 */
using Google.Hpe.Service.AppSession;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.WpfUtils.ViewModels;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Google.Hpe.Service.SelfAuditing.ViewModel
{
    internal class SelfAuditExecutionViewModel : BindableBase
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        public ISelfAuditExecutionViewDelegate ExecutionViewDelegate { get; set; }

        private string _gamePackage;

        public string GamePackage
        {
            get => _gamePackage;
            set
            {
                if (SetProperty(ref _gamePackage, value))
                {
                    OnPackageChanged();
                }
            }
        }

        private List<string> _packageList;

        public List<string> PackageList
        {
            get => _packageList;
            private set => SetProperty(ref _packageList, value);
        }

        /// <summary>
        /// It has no setter to raise its own change notification, so UpdateExecutionReadiness
        /// raises it for bindings.
        /// </summary>
        public bool AllowTestContextChanges => !_currentlyExecutingTests.Value;


        private AtomicBoolean _currentlyExecutingTests;
        private bool _allowExecutingTests;

        public bool AllowExecutingTests
        {
            get => _allowExecutingTests;
            private set => SetProperty(ref _allowExecutingTests, value);
        }

        /// <summary>
        /// Counts distinct packages, so testing the same package twice leaves the count at one.
        /// </summary>
        internal int PackagesTestedCount => _packagesTested.Count;
        private readonly HashSet<string> _packagesTested = new HashSet<string>();

        private bool _noTestsSelected;

        public RelayCommand RunTestsCommand { get; }

        internal QualityTierPair GameQualityTierPair
        {
            get => _gameQualityTierPair;
            set
            {
                // A null value becomes a NotAvailable pair with an empty message, so the two
                // getters below never dereference null. They read the backing field, hence their
                // separate notifications.
                if (SetProperty(ref _gameQualityTierPair, value ?? new QualityTierPair(QualityTier.NotAvailable, "")))
                {
                    OnPropertyChanged(nameof(GameQualityTier));
                    OnPropertyChanged(nameof(GameQualityTierMessage));
                }
            }
        }
        QualityTierPair _gameQualityTierPair = new QualityTierPair(QualityTier.NotAvailable, "");

        public QualityTier GameQualityTier => _gameQualityTierPair.QualityTier;

        public string GameQualityTierMessage => _gameQualityTierPair.QualityTierMessage;

        public SelfAuditExecutionViewModel(ISelfAuditExecutionViewDelegate executionViewDelegate)
        {
            RunTestsCommand = new RelayCommand(RequestTestExecutionAsync);
            OnPropertyChanged(nameof(AllowExecutingTests));
            ExecutionViewDelegate = executionViewDelegate;
        }

        internal void OnPackageListChanged(ThirdPartyAppsState thirdPartyAppsState)
        {
            PackageList = thirdPartyAppsState.InstalledApps;
            // An existing selection is kept even if the new list lacks it. Only an empty or
            // whitespace package is replaced, preferring the active app over the first installed
            // one.
            if (string.IsNullOrWhiteSpace(GamePackage))
            {
                // Initialize GamePackage if it's not yet set
                if (string.IsNullOrWhiteSpace(thirdPartyAppsState.ActiveApp))
                {
                    // With no installed apps this gives an empty string, which keeps
                    // AllowExecutingTests false.
                    GamePackage = PackageList.FirstOrDefault() ?? "";
                }
                else
                {
                    GamePackage = thirdPartyAppsState.ActiveApp;
                }
            }
        }

        internal void OnTestsExecuted()
        {
            // This is the only place the flag is cleared, so this call is what re-enables runs.
            _currentlyExecutingTests.Value = false;
            UpdateExecutionReadiness();
        }

        private void OnPackageChanged()
        {
            UpdateExecutionReadiness();
            // A tier from the previous package no longer applies, so it falls back to
            // NotAvailable.
            GameQualityTierPair = new QualityTierPair(QualityTier.NotAvailable, "");
            ExecutionViewDelegate?.TestContextChanged();
            _log.Debug($"Selected package was changed to: {GamePackage}");
        }

        public bool NoTestsAreSelected
        {
            get => _noTestsSelected;
            set
            {
                if (SetProperty(ref _noTestsSelected, value))
                {
                    UpdateExecutionReadiness();
                }
            }
        }

        private void UpdateExecutionReadiness()
        {
            OnPropertyChanged(nameof(AllowTestContextChanges));
            // For example, with no run in progress, package "com.example.game" and tests selected,
            // this gives true. A whitespace-only package or a run in progress gives false.
            AllowExecutingTests = !_currentlyExecutingTests.Value && !string.IsNullOrWhiteSpace(GamePackage) && !NoTestsAreSelected;
            _log.Debug($"Updating readiness for test execution to: {AllowExecutingTests}");
        }

        internal async Task RequestTestExecutionAsync()
        {
            // Reading the delegate once means the one checked for null is the one called, even if
            // the property changes meanwhile.
            ISelfAuditExecutionViewDelegate viewDelegate = ExecutionViewDelegate;
            if (viewDelegate == null)
            {
                _log.Error("Missing delegate to execute self audit tests, cannot continue.");
                return;
            }

            // Guard against cases where this is called when we are not allowed to execute tests
            if (!AllowExecutingTests)
            {
                _log.Debug("Requesting to execute tests but not allowed due to insufficient context.");
                return;
            }

            // If conditions allow us to run tests, block other attempts
            if (!_currentlyExecutingTests.CompareAndSet(false, true))
            {
                _log.Debug("Requesting to execute tests but already executing tests.");
                return;
            }

            // Called after claiming the flag so bindings see both readiness properties turn false
            // before the delegate starts.
            UpdateExecutionReadiness();

            // Keep track of packages so that (future) analytics can adapt to developer workflow.
            _packagesTested.Add(GamePackage);
            await viewDelegate.ExecuteTestsAsync();
        }
    }
}

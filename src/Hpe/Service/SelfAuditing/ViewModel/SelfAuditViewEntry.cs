/*
 * Represents one test row in the results panel. Its name, details and tier text are fixed, and it
 * also holds a selection flag and the latest result, which the results view model writes onto it.
 * Setting Selected always notifies the shared ISelfAuditResultViewDelegate, including the initial
 * value set in the constructor. The date, time and combined description properties are computed
 * and have no setters, so the code that changes their sources raises their change notifications by
 * hand.
 */
using System;

using Google.Play.Games.Logging;
using Google.Play.Games.WpfUtils.ViewModels;

namespace Google.Hpe.Service.SelfAuditing.ViewModel
{
    internal class SelfAuditViewEntry : BindableBase, IEquatable<SelfAuditViewEntry>
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        public string Name { get; }
        public string TestDetails { get; }

        public string CertificationQualityTier { get; }

        /// <summary>
        /// MinValue marks an entry that has never been run. LastExecutedDate and LastExecutedTime
        /// still format this value.
        /// </summary>
        private DateTimeOffset _lastExecutedDateTime = DateTimeOffset.MinValue;

        public DateTimeOffset LastExecutedDateTime
        {
            get => _lastExecutedDateTime;
            set
            {
                // SetProperty returns true only when the value changed. Only then are
                // notifications raised for the derived date and time strings, which cannot raise
                // their own.
                if (SetProperty(ref _lastExecutedDateTime, value))
                {
                    // do the ui updates only if the value has changed
                    OnPropertyChanged(nameof(LastExecutedDate));
                    OnPropertyChanged(nameof(LastExecutedTime));
                }
            }
        }

        /// <summary>
        /// Converted to the machine's local time zone, then formatted with the current culture's
        /// short patterns.
        /// </summary>
        public string LastExecutedDate => LastExecutedDateTime.LocalDateTime.ToShortDateString();

        public string LastExecutedTime => LastExecutedDateTime.LocalDateTime.ToShortTimeString();

        private TestStatus _status;

        public TestStatus ResultStatus
        {
            get => _status;
            internal set => SetProperty(ref _status, value);
        }

        /// <summary>
        /// Both fields start empty, so ResultDescription returns an empty string before any result
        /// arrives.
        /// </summary>
        private string _resultSummary = "";
        private string _resultDetails = "";

        public string ResultDescription {
            get {
                // Details go on a second line only when present. For example, summary "A" with
                // details "B" gives "A\nB", while summary "A" with empty details gives just "A".
                if (!string.IsNullOrEmpty(_resultDetails))
                {
                    return _resultSummary + "\n" + _resultDetails;
                }

                return _resultSummary;
            }
        }

        private bool _selected;

        public bool Selected
        {
            get => _selected;
            set
            {
                _log.Debug($"Toggling test {Name} to {value} selected state.");
                // The delegate is notified even when the value is unchanged, so it is called on
                // every assignment.
                SetProperty(ref _selected, value);
                OnSelectionChange();
            }
        }

        private ISelfAuditResultViewDelegate ResultViewDelegate { get; }

        public SelfAuditViewEntry(string name, string details, string tier, bool enabled, ISelfAuditResultViewDelegate resultViewDelegate)
        {
            Name = name;
            TestDetails = details;
            CertificationQualityTier = tier;
            // Must be assigned before Selected, because the Selected setter calls the delegate
            // through OnSelectionChange.
            ResultViewDelegate = resultViewDelegate;
            Selected = enabled;
        }

        private void OnSelectionChange()
        {
            ResultViewDelegate.TestSelectionChanged();
        }

        /// <summary>
        /// Both fields are replaced together, and a single notification is raised for the combined
        /// ResultDescription.
        /// </summary>
        internal void LatestResultDescription(string summary, string details)
        {
            _resultSummary = summary;
            _resultDetails = details;
            OnPropertyChanged(nameof(ResultDescription));
        }

        public bool Equals(SelfAuditViewEntry other)
        {
            if (null == other)
            {
                return false;
            }

            // Compares the displayed state, including selection and result.
            // CertificationQualityTier is not part of equality.
            return Name.Equals(other.Name)
                && TestDetails.Equals(other.TestDetails)
                && LastExecutedDateTime.Equals(other.LastExecutedDateTime)
                && ResultStatus.Equals(other.ResultStatus)
                && ResultDescription.Equals(other.ResultDescription)
                && Selected.Equals(other.Selected);
        }
    }
}

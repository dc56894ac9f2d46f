/*
 * Builds account-count metrics for log records from a state observable that must first be supplied
 * through SetAccountsStateSnapshotProvider; until then, callers get their own extra details back
 * unchanged.
 */
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Hpe.Utils;
using System.Threading;

namespace Google.Hpe.Service.Accounts.Logging {
    /// <summary>
    /// Provides utilities for retrieving <see cref="RecordDetails"/> related to accounts.
    /// </summary>
    public class AccountsDetailsProvider : IAccountsDetailsProvider
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        /// <summary>
        /// Stays null until SetAccountsStateSnapshotProvider runs.
        /// </summary>
        private IStateObservable<PersistedAccountsState> _accountsStateSnapshotProvider;

        /// <inheritdoc/>
        public RecordDetails GetRecordDetailsWithAccountsDetails(RecordDetails additionalRecordDetails = null) {
            if (_accountsStateSnapshotProvider == null) {
                _log.Warn($"Attempted to fetch account details but the accounts state has not been initialized!");
                return additionalRecordDetails;
            }

            // Monitor.IsEntered only reports locks held by the current thread, so this rejects
            // calls made from inside this thread's own locked mutation of the state.
            if (Monitor.IsEntered(_accountsStateSnapshotProvider.SyncRoot)) {
                throw Fatality.Finish("Fetching accounts details is forbidden during a state mutation.");
            }

            var recordDetails = _accountsStateSnapshotProvider.GetCurrentState().ToAccountsDetails();
            // ToAccountsDetails yields null when there are no accounts, so only the caller's
            // details (possibly null) are returned.
            if (recordDetails == null) {
                return additionalRecordDetails;
            }

            // The caller's details are merged into the counts object, which is built anew on each
            // call.
            recordDetails.MergeFrom(additionalRecordDetails);
            return recordDetails;
        }

        /// <inheritdoc/>
        public void SetAccountsStateSnapshotProvider(IStateObservable<PersistedAccountsState> accountsStateSnapshotProvider) {
            _accountsStateSnapshotProvider = Require.NotNull(accountsStateSnapshotProvider);
        }
    }
}

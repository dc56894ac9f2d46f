using Google.Play.Games.Metrics;

namespace Google.Hpe.Service.Accounts.Logging {
    /// <summary>
    /// Contains logging related extension methods for accounts state.
    /// </summary>
    public static class PersistedAccountsStateLoggingExtensions
    {
        /// <summary>
        /// Converts the current snapshot of an accounts state into <see cref="RecordDetails"/>
        /// metrics. If there are no accounts, null is returned.
        /// </summary>
        /// <param name="state">The accounts state.</param>
        /// <returns>Snapshot of the accounts state as record details, or null if there
        /// are no accounts.</returns>
        public static RecordDetails ToAccountsDetails(this PersistedAccountsState state)
        {
            // An empty state yields null rather than a record of zeros, so callers can skip
            // account details entirely.
            if (state.Accounts.Values.Count == 0)
            {
                return null;
            }

            int numOnboardedAccounts = 0;
            int numAuthenticatedAccounts = 0;
            int numExternalIdentityAccounts = 0;
            // One account can count toward all three totals; they are independent and need not add
            // up to NumAccounts.
            foreach (var account in state.Accounts.Values)
            {
                if (account.IsOnboarded)
                {
                    ++numOnboardedAccounts;
                }

                if (account.IsAuthenticated)
                {
                    ++numAuthenticatedAccounts;
                }

                // An account counts as external only once it holds a non-empty identity id, such
                // as one committed after an add or lookup succeeds.
                if (!string.IsNullOrEmpty(account.IdentityId?.Id))
                {
                    ++numExternalIdentityAccounts;
                }
            }

            // NumAccounts comes from the map's Count while the loop walks Values; for a map both
            // are the same entries, so the totals never exceed it.
            return new RecordDetails
            {
                BssAccountsDetails = new BssAccountsDetails
                {
                    NumAccounts = state.Accounts.Count,
                    NumAuthenticatedAccounts = numAuthenticatedAccounts,
                    NumOnboardedAccounts = numOnboardedAccounts,
                    NumExternalIdentityAccounts = numExternalIdentityAccounts,
                }
            };
        }
    }
}

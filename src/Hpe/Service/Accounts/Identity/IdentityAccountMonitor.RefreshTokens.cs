using System;
using System.Threading.Tasks;

namespace Google.Hpe.Service.Accounts.Identity {
    public partial class IdentityAccountMonitor {
        /// <summary>
        /// Follows the refresh tokens of the account while the scope is active. The first token
        /// adds the account to the external accounts manager unless it is there already; a later,
        /// different token (a new sign-in of the same account) adds it again with that token.
        /// Nothing is sent while the accounts sync flag is off; the last token is still kept for
        /// when the flag turns on.
        /// </summary>
        private async Task ObserveRefreshTokenUpdatesToSyncAccountAsync() {
            try {
                await foreach (var (_, refreshToken) in _refreshTokenProvider.WithCancellation(InvalidationToken)) {
                    if (string.IsNullOrEmpty(refreshToken) || refreshToken == _lastObservedRefreshToken) {
                        continue;
                    }

                    var isFirstToken = string.IsNullOrEmpty(_lastObservedRefreshToken);
                    _lastObservedRefreshToken = refreshToken;
                    if (!_phenotypeFlagsController.Flags.GoogleDesktopServicesFeature.EnableAccountsSync) {
                        continue;
                    }

                    if (isFirstToken) {
                        await TryAddAccountToExternalAccountsManagerIfNotAddedBeforeAsync(refreshToken);
                    } else {
                        await ForciblyAddAccountOrRemoveAccountIfFailsAsync(refreshToken);
                    }
                }
            } catch (OperationCanceledException) when (InvalidationToken.IsCancellationRequested) {
                // The scope ended.
            }
        }
    }
}

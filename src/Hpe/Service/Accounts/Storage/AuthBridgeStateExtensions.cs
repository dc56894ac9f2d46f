/*
 * Converts between the single-account AuthState and the map-based PersistedAccountsState, and
 * tests either form for emptiness. ToAccountsState builds a one-entry map keyed by the email.
 * ToAuthState picks one account back out of the map. The static comparison values below are built
 * once, and the IsEmptyOrDefault overloads compare against them.
 */
using System.Linq;
using Google.Hpe.Service.Auth.AuthBridge;
using Google.Hpe.Service.V1;

namespace Google.Hpe.Service.Accounts.Storage
{
    public static class AuthBridgeStateExtensions
    {
        public static PersistedAccountsState ToAccountsState(this AuthState authState)
        {
            PersistedAccountsState accountsState = new PersistedAccountsState();

            // With no email there is no map key, so tokens and the onboarding flag are dropped and
            // an empty state is returned.
            if (string.IsNullOrEmpty(authState.Email))
            {
                return accountsState;
            }

            accountsState.ForegroundAccountEmail = authState.Email;

            accountsState.Accounts.Add(
                authState.Email,
                new PersistedAccountsState.Types.EncryptedAccount() { Email = authState.Email, IsOnboarded = authState.OnboardingCompleted });

            // Tokens are copied only when non-empty, so an AuthState holding empty token messages
            // produces an account with no token fields set.
            if (!string.IsNullOrEmpty(authState.RefreshToken?.Token))
            {
                accountsState.Accounts[authState.Email].RefreshToken = authState.RefreshToken.Token;
            }

            if (!string.IsNullOrEmpty(authState.AccessToken?.Token))
            {
                accountsState.Accounts[authState.Email].AccessTokenData =
                    new PersistedAccountsState.Types.EncryptedAccount.Types.AccessTokenData()
                    {
                        AccessToken = authState.AccessToken.Token,
                        AccessTokenExpirationTimeUtcTicks = authState.AccessToken.ExpirationTimeUtcTicks
                    };
            }

            return accountsState;
        }

        public static AuthState ToAuthState(this PersistedAccountsState accountsState)
        {
            var authState = new AuthState();

            // Uses the foreground account when its email is set and present in the map. Otherwise
            // it falls back to the first account the map yields, or null for an empty map.
            // Example: foreground "x" absent, map {a, b} gives a.
            PersistedAccountsState.Types.EncryptedAccount account = accountsState.ForegroundAccountEmail != "" &&
                                   accountsState.Accounts.TryGetValue(accountsState.ForegroundAccountEmail, out var foundAccount)
                                       ? foundAccount
                                       : accountsState.Accounts.Values.FirstOrDefault();

            if (account == null)
            {
                return authState;
            }

            authState.OnboardingCompleted = account.IsOnboarded;

            if (!string.IsNullOrEmpty(account.Email))
            {
                authState.Email = account.Email;
            }

            // account is already known to be non-null here, so the ?. has no effect on the result.
            if (!string.IsNullOrEmpty(account?.RefreshToken))
            {
                authState.RefreshToken = new RefreshToken()
                {
                    Token = account.RefreshToken
                };
            }

            if (!string.IsNullOrEmpty(account.AccessTokenData?.AccessToken))
            {
                authState.AccessToken = new AccessToken()
                {
                    Token = account.AccessTokenData.AccessToken,
                    ExpirationTimeUtcTicks = account.AccessTokenData.AccessTokenExpirationTimeUtcTicks
                };
            }

            return authState;
        }

        internal static readonly PersistedAccountsState EmptyAccountsState = new PersistedAccountsState();
        /// <summary>
        /// DefaultState has an empty Email, so ToAccountsState returns an empty state here. Both
        /// values checked by IsEmptyOrDefault are therefore empty PersistedAccountsState objects.
        /// </summary>
        internal static readonly PersistedAccountsState DefaultAuthStateAsAccountsState = AuthStorage.DefaultState.ToAccountsState();
        internal static readonly AuthState EmptyAuthState = new AuthState();

        public static bool IsEmptyOrDefault(this PersistedAccountsState accountsState)
        {
            return EmptyAccountsState.Equals(accountsState) || DefaultAuthStateAsAccountsState.Equals(accountsState);
        }

        public static bool IsEmptyOrDefault(this AuthState authState)
        {
            // Both checks are needed. DefaultState holds empty RefreshToken and AccessToken
            // messages, while a new AuthState leaves them null, and protobuf equality tells these
            // apart.
            return AuthStorage.DefaultState.Equals(authState) || EmptyAuthState.Equals(authState);
        }
    }
}

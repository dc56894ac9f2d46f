using Google.Hpe.Service.Accounts.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;

namespace Google.Hpe.Service.Accounts {

// TestIt.IgnoreDependencyChecks
public interface IAccessTokenManagerFactory {
  /// <summary>
  /// Creates a new instance of AccessTokenManager.
  /// </summary>
  /// <param name="refreshTokenProvider">A provider of new refresh tokens, equivalent to the next
  /// non-default refresh token in accountsStateRef.</param>
  /// <param name="recorderLogger">RecorderLogger instance to use for logging.</param>
  /// <param name="accessTokenState">The access token state to use and to update.</param>
  IAccessTokenManager Create(
      AsyncStateChangeEnumerable<string> refreshTokenProvider,
      IRecorderLogger recorderLogger,
      MutableProtoObservable<PersistedAccountsState.Types.EncryptedAccount.Types.AccessTokenData>
          accessTokenState);
}

}

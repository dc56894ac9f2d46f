using Google.Hpe.Scoping;

namespace Google.Hpe.Service.Accounts {

/// <summary>
/// Its lifetime follows the Scope from AsScope, which other services may share.
/// </summary>
public interface IAccessTokenManager {
  /// <summary>
  /// Throws away any cached access tokens and immediately fetches a new one.
  /// If not logged in, does nothing.
  /// </summary>
  void ResetAndFetchNewAccessToken();

  /// <summary>
  /// The scope of this object. It can be shared with other services too.
  /// </summary>
  Scope AsScope();
}

}

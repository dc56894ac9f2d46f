using System;
using System.Threading.Tasks;
using Google.Hpe.Scoping;

namespace Google.Hpe.Service.Accounts.Auth {

// TestIt.IgnoreDependencyChecks
// This interface and implementations exist to allow AccountsModule to mock out a workflow with a
// complex dependency graph, making it possible to write better unit tests for AccountsModule.
public interface ILoginHandler : IDisposable {


  /// <summary>
  /// Opens up a browser window to authenticate with an account, and wait for a refresh token and
  /// auth code to be returned for the credentialed account.
  /// </summary>
  /// <param name="signInFinishingCallback">What we want to happen after the user completes signin.</param>
  /// <param name="refreshTokenCallback">The callback to initiate token exchange</param>
  /// <param name="timeoutAction">What happens if the sign in authorization timed out.</param>
  /// <param name="email">pre-filling email input field if available.</param>
  /// <returns>The url value (only defined for custom login)</returns>
  string BeginOAuthFlow(
      Action signInFinishingCallback,
      LoginHandler.RefreshTokenCallback refreshTokenCallback,
      Action timeoutAction,
      string email = "");

  /// <summary>
  /// Performs a refresh token grant request.
  /// </summary>
  /// <param name="authCode">The one time auth code to be exchanged.</param>
  /// <param name="localhostUrl">The localhost url for NAT login mode receive auth code from.</param>
  /// <param name="codeVerifier">Pkce code verifier (used only in case of native login method)</param>
  /// <returns>A <see cref="Task{TResult}"/> representing the exchange.</returns>
  Task<RefreshTokenResult> ObtainNewRefreshTokenAsync(
      string authCode, string localhostUrl = "", string codeVerifier = "");

  /// <summary>
  /// The scope of this object. It can be shared with other services too.
  /// </summary>
  public Scope AsScope();
}

}

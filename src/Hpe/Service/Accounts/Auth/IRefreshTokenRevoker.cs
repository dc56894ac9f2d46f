namespace Google.Hpe.Service.Accounts.Auth {
using System.Threading.Tasks;
using Google.Hpe.Scoping;

/// <summary>
/// An interface to revoke any valid refresh token.
/// </summary>
public interface IRefreshTokenRevoker : IScopeHosted {

  /// <summary>
  /// Revokes the given refresh token.
  /// </summary>
  /// <param name="refreshToken">Refresh token which will be revoked.</param>
  /// <returns>Whether the revokation succeeded.</returns>
  Task<bool> RevokeAsync(string refreshToken);
}

}

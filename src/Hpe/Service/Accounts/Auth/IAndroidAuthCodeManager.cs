namespace Google.Hpe.Service.Accounts.Auth {

using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// The refresh token passed in is revoked during the exchange, so callers should not use it again
/// after this call.
/// </summary>
public interface IAndroidAuthCodeManager {

  /// <summary>
  /// Obtains the auth-code that is going to be used in exchange for the <see cref="AndroidAuthCodeResult.RefreshToken"/>.
  /// </summary>
  /// <param name="refreshToken">Refresh token which will be revoked.</param>
  /// <param name="deviceId">Device identifier.</param>
  /// <param name="cancellationToken">The cancellation token.</param>
  /// <returns>The auth-code result.</returns>
  Task<AndroidAuthCodeResult> ObtainAndroidAuthCodeAsync(string refreshToken, string deviceId, CancellationToken cancellationToken);
}

}

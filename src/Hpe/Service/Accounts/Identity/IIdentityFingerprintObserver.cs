using Google.Hpe.Scoping;

namespace Google.Hpe.Service.Accounts.Identity
{
  /// <summary>
  /// Has no operations besides AsScope; callers reach it only through that scope.
  /// </summary>
  public interface IIdentityFingerprintObserver
  {
    /// <summary>
    /// The scope of this object. It can be shared with other services too.
    /// </summary>
    Scope AsScope();
  }
}

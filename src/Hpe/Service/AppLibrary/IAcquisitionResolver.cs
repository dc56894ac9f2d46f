using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.V1;
using System.Threading.Tasks;

namespace Google.Hpe.Service.AppLibrary {
  /// <summary>
  /// Needs a scope for the authenticated account, so it can resolve an install only once such a
  /// scope exists.
  /// </summary>
  public interface IAcquisitionResolver : IScopeHosted {
    /// <summary>
    /// Resolves the acquisition of the game requested for install.
    /// </summary>
    /// <param name="request">The install request of the game.</param>
    /// <param name="authedAccountScope">The scope of the authenticated account.</param>
    Task ResolveGameInstallAcquisitionAsync(
        InstallGameRequest request,
        Scoped<IAuthenticatedAccountController> authedAccountScope);
  }
}

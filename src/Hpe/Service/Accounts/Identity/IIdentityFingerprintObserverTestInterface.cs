namespace Google.Hpe.Service.Accounts.Identity {
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Updates that arrive after the call starts are not guaranteed to be processed.
/// </summary>
interface IIdentityFingerprintObserverTestInterface : IIdentityFingerprintObserver {

  /// <summary>
  /// Processes all state change records present in the async observable at the time of calling.
  /// </summary>
  Task ProcessAllPendingFingerprintUpdatesAsync(CancellationToken cancellationToken);
}
}

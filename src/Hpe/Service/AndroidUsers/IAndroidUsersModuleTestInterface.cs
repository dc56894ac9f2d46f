using Google.Hpe.Scoping.BssStages;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.AndroidUsers.API;
using System.Threading.Tasks;

namespace Google.Hpe.Service.AndroidUsers {

/// <summary>
/// An interface for the Android user module that is visible for testing only.
/// </summary>
internal interface IAndroidUsersModuleTestInterface : IAndroidUsersModule {

  /// <summary>
  /// Processes all state change records present in the async observable at the time of calling.
  /// </summary>
  /// <returns>A task to await for the end of the processing.</returns>
  Task ProcessAllStateChangesAsync();

  /// <summary>
  /// Tests check this to see whether restoration has completed before they assert.
  /// </summary>
  bool IsRestorationCompleted { get; }

  /// <summary>
  /// Exposes system user reusability so tests can observe changes to it.
  /// </summary>
  IStateObservable<SystemUserReusability> SystemUserReusabilityObservable { get; }
}

}

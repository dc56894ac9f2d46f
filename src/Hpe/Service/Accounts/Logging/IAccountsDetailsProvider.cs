using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;

namespace Google.Hpe.Service.Accounts.Logging {

/// <summary>
/// Provides accounts details for log reporting (StateObservable version).
/// It is set in BSS startup, instead of using static method (by now).
/// </summary>
public interface IAccountsDetailsProvider {
  /// <summary>
  /// Passing null, the default, supplies no additional details.
  /// </summary>
  RecordDetails GetRecordDetailsWithAccountsDetails(
      RecordDetails additionalRecordDetails = null);

  /// <summary>
  /// Set during startup, per the summary above.
  /// </summary>
  void SetAccountsStateSnapshotProvider(
      IStateObservable<PersistedAccountsState> accountsStateSnapshotProvider);
}

}

using Google.Play.Games.Metrics;
using Google.Play.Games.Service.AndroidUsers.API;

namespace Google.Hpe.Service.AndroidUsers {

/// <summary>
/// A factory interface for creating a new instances of IAndroidUsersStorage.
/// </summary>
public interface IAndroidUsersStorageFactory {

  /// <summary>
  /// Creates a new instance of IAndroidUsersStorage.
  /// </summary>
  /// <param name="recorderLogger">An instance of IRecorderLogger defined in Google.Play.Games.
  /// </param>
  /// <returns>The new IAndroidUsersStorage instance.</returns>
  IAndroidUsersStorage Create(IRecorderLogger recorderLogger);
}

}

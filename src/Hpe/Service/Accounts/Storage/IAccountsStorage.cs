using System.Threading.Tasks;

namespace Google.Hpe.Service.Accounts.Storage {

/// <summary>
/// An interface for storing and loading accounts data.
/// </summary>
public interface IAccountsStorage {

  /// <summary>
  /// This method must be called before all others, and only once. It loads all data from the
  /// FileSystem, and serializes it into C# objects.
  /// </summary>
  /// <returns>State of accounts.</returns>
  PersistedAccountsState LoadInitialState();

  /// <summary>
  /// Serializes the given state to a protobuffer file to be stored on the file system, encrypted.
  /// </summary>
  /// <param name="state">state to be saved.</param>
  Task SaveStateAsync(PersistedAccountsState state);
}
}

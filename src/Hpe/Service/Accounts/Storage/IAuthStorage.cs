using Google.Hpe.Service.V1;
using System.Threading.Tasks;

namespace Google.Hpe.Service.Accounts.Storage
{
  // TestIt.IgnoreDependencyChecks
  public interface IAuthStorage
  {
    /// <summary>
    /// This method must be called before all others, and only once. It loads all data from the
    /// FileSystem, and serializes it into C# objects.
    /// </summary>
    AuthState LoadInitialAuthState();

    /// <summary>
    /// Serializes the given state to a protobuffer file to be stored on the file system, encrypted.
    /// </summary>
    /// <param name="authState">State to be saved.</param>
    Task SaveAuthStateAsync(AuthState authState);
  }
}

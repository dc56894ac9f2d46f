using Google.Hpe.Service.AppLibrary;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Hpe.Service.AppLauncher;

/// <summary>
/// An interface for selecting the AppLibraryId based on the accounts and their existing libraries. 
/// </summary>
public interface IAccountChooser {
  /// <summary>
  /// Chooses an account and returns the corresponding AppLibraryId. 
  /// </summary>
  /// <param name="packageName">The package name of the app behind the deeplink.</param>
  /// <param name="ct">The cancellation token used to the cancel a deeplink launch.</param>
  /// <returns>The selected app library ID.</returns>
  /// <exception cref="ChooserException">Thrown in the even of an error in obtaining
  /// the libraryID.</exception>
  Task<AppLibraryId> ChooseAppLibraryAsync(string packageName, CancellationToken ct);


  /// <summary>
  /// The factory interface for creating an instance of an account chooser.
  /// </summary>
  public interface IFactory {
    /// <summary>
    /// Creates a chooser.
    /// </summary>
    IAccountChooser Create();
  }
}

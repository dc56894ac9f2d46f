using Google.Hpe.Scoping;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Phenotype;

namespace Google.Hpe.Service.AppLibrary {
  /// <summary>
  /// Attributes are stored per package name. Every attribute in SaveAttributes is optional, so one
  /// call can set only some of them.
  /// </summary>
  public interface IInstallIntentAttributesManager : IScopeHosted {

    /// <summary>
    /// Saves the install intent attributes to the manager
    /// </summary>
    /// <param name="packageName">The package name of the app in the library.</param>
    /// <param name="referrer">The referrer of the intent.</param>
    /// <param name="deepLink">The deepLink of the intent.</param>
    /// <param name="isPurchasedThroughBattlestar">A bool indicating whether the game is purchased in the Games Library.</param>
    void SaveAttributes(
        string packageName,
        string referrer = null,
        string deepLink = null,
        bool? isPurchasedThroughBattlestar = null);

    string GetReferrer(string packageName);

    string GetDeepLink(string packageName);

    /// <summary>
    /// Returns a plain bool even though it is saved as bool?, so an unsaved value still yields true
    /// or false.
    /// </summary>
    bool IsPurchasedThroughBattlestar(string packageName);

    /// <summary>
    /// Interface for the factory class that generates instances of InstallIntentAttributesManager.
    /// </summary>
    public interface IFactory {
      /// <summary>
      /// Creates an instance of IInstallIntentAttributesManager.
      /// </summary>
      /// <param name="phenotypeFlagsController">An instance of IPhenotypeFlagsController.</param>
      /// <param name="observableAppLibraryModuleState">An instance of IAsyncObservable for
      ///     AppLibraryModuleState.</param>
      /// <returns>The new instance.</returns>
      IInstallIntentAttributesManager Create(
          IPhenotypeFlagsController phenotypeFlagsController,
          IAsyncObservable<AppLibraryModuleState> observableAppLibraryModuleState);
    }
  }
}

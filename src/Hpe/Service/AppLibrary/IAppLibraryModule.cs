using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.V1;
using Google.Play.Games.Observables;
using System;
using System.Threading.Tasks;

namespace Google.Hpe.Service.AppLibrary {
  // TestIt.IgnoreDependencyChecks
  /// <summary>
  /// An interface for the app library module.
  /// </summary>
  public interface IAppLibraryModule : IModule<Runnable>, IScopeHost {
    /// <summary>
    /// Subscribers receive module state asynchronously. This state keeps the unpublished status,
    /// which the test-only GetModuleStateIgnoringUnpublishedStatus removes, so tests that read it
    /// here see that property as well. Read it only after the module has started, as with
    /// Controller.
    /// </summary>
    IAsyncObservable<AppLibraryModuleState> ObservableAppLibraryModuleState { get; }

    /// <summary>
    /// Raised when the detail page should be opened for an app.
    /// </summary>
    event EventHandler<OpenDetailsPageArgs> OpenDetailsPageRequested;

    /// <summary>
    /// The singleton app library controller object which contains all the app library information.
    /// Controller is only available after the module is started. See <see cref="IModule{TStage}"/>
    /// for more information.
    /// </summary>
    Scoped<IAppLibraryController> Controller { get; }

    /// <summary>
    /// Resets the android library with the given reason.
    /// </summary>
    void ResetAndroidLibrary(HostSystemStateWrapper.Types.HostSystemState reason);

    /// <summary>
    /// Gets the instance of PcGameLibraryImpl.
    /// For testing PcGameLibrary.
    /// </summary>
    IPcGameLibraryTestInterface PcGameLibraryTestInterface { get; }

    /// <summary>
    /// Saves the information from the Install Intent to its storage.
    /// </summary>
    /// <param name="packageName">The package name of this app in the library.</param>
    /// <param name="referrer">The referrer of the Intent.</param>
    /// <param name="deepLink">The deeplink that caused this app to open.</param>
    /// <param name="isPurchasedThroughBattlestar">Whether the game was purchased through Battlestar.</param>
    void SaveInstallIntentAttributes(
      string packageName, string referrer = null, string deepLink = null, bool? isPurchasedThroughBattlestar = null);

    /// <summary>
    /// Gets the referrer string associated with the given installed app.
    /// </summary>
    /// <param name="packageName">The package name of the app whose referrer is needed.</param>
    /// <returns>The referrer string, or null if no referrer is found.</returns>
    Task<string> GetSavedInstallIntentAttributeReferrerAsync(string packageName);
  }
}

namespace Google.Hpe.Service.AppLibrary.AndroidAppScopes {

using Google.Hpe.Service.AppLibrary.Metrics;
using Google.Play.Games.Observables;

/// <summary>
/// An interface for classes that create the subscopes of an <see cref="AndroidAppScope"/>.
/// </summary>
public interface IAndroidAppSubscopeFactory {

  /// <summary>
  /// Creates one-all instances of <see cref="AndroidAppInstalledScope"/>.
  /// </summary>
  public interface IInstalledScopeFactory {

    /// <summary>
    /// Creates a new instance of <see cref="AndroidAppInstalledScope"/>.
    /// </summary>
    /// <param name="installedAppObservable">The observable encapsulating the installed
    /// app state.</param>
    /// <param name="appLibraryRecorderWrapper">AppLibraryRecorderWrapper to create recorder
    /// objects.</param>
    /// <param name="androidUserController">The android user controller of the scope.</param>
    /// <param name="androidUserStateFromParent">An observable of android user state.</param>
    /// <param name="phenotypeFlagsController">An instance of IPhenotypeFlagsController.</param>
    /// <returns>The new instance of <see cref="AndroidAppInstalledScope"/>.</returns>
    AndroidAppInstalledScope Create(
        MutableProtoObservable<Google.Hpe.Service.AppLibrary.LibraryApp> installedAppObservable,
        IAppLibraryRecorderWrapper appLibraryRecorderWrapper,
        Google.Play.Games.Service.AndroidUsers.API.IAndroidUserController androidUserController,
        IAsyncObservable<Google.Play.Games.Service.AndroidUsers.API.AndroidUsersState.Types.AndroidUser>
            androidUserStateFromParent,
        Google.Play.Games.Service.Phenotype.IPhenotypeFlagsController phenotypeFlagsController);
  }

  /// <summary>
  /// Creates one-all instances of <see cref="AndroidAppInstallingScope"/>.
  /// </summary>
  public interface IInstallingScopeFactory {

    /// <summary>
    /// Creates a new instance of <see cref="AndroidAppInstallingScope"/>.
    /// </summary>
    /// <param name="packageName">The package name of the app.</param>
    /// <param name="installingObservable">The observable for the status of app installation.</param>
    /// <param name="appInstallationPulseMonitor">An instance of IAppInstallationPulseMonitor.</param>
    /// <param name="appLibraryRecorderWrapper">AppLibraryRecorderWrapper to create recorder
    /// objects.</param>
    /// <param name="androidUserController">The android user controller of the scope.</param>
    /// <param name="androidUserStateFromParent">An observable of android user state.</param>
    /// <param name="phenotypeFlagsController">An instance of IPhenotypeFlagsController.</param>
    /// <returns>The new instance of <see cref="AndroidAppInstallingScope"/>.</returns>
    AndroidAppInstallingScope Create(
        string packageName,
        MutableProtoObservable<UserInitiatedInstall> installingObservable,
        IAppInstallationPulseMonitor appInstallationPulseMonitor,
        IAppLibraryRecorderWrapper appLibraryRecorderWrapper,
        Google.Play.Games.Service.AndroidUsers.API.IAndroidUserController androidUserController,
        IAsyncObservable<Google.Play.Games.Service.AndroidUsers.API.AndroidUsersState.Types.AndroidUser>
            androidUserStateFromParent,
        Google.Play.Games.Service.Phenotype.IPhenotypeFlagsController phenotypeFlagsController);
  }

  /// <summary>
  /// Creates one-all instances of <see cref="AndroidAppUninstallScope"/>.
  /// </summary>
  public interface IUninstallingScopeFactory {
    /// <summary>
    /// Creates a new instance of <see cref="AndroidAppUninstallScope"/>.
    /// </summary>
    /// <param name="uninstallObservable">The observable encapsulating the uninstall state.</param>
    /// <param name="appLibraryRecorderWrapper">AppLibraryRecorderWrapper to create recorder
    /// objects.</param>
    /// <param name="androidUserController">The android user controller of the scope.</param>
    /// <param name="androidUserStateFromParent">An observable of android user state.</param>
    /// <param name="phenotypeFlagsController">An instance of IPhenotypeFlagsController.</param>
    /// <returns>The new instance of <see cref="AndroidAppUninstallScope"/>.</returns>
    AndroidAppUninstallScope Create(
        MutableProtoObservable<UserInitiatedUninstall>
            uninstallObservable,
        IAppLibraryRecorderWrapper appLibraryRecorderWrapper,
        Google.Play.Games.Service.AndroidUsers.API.IAndroidUserController androidUserController,
        IAsyncObservable<Google.Play.Games.Service.AndroidUsers.API.AndroidUsersState.Types.AndroidUser>
            androidUserStateFromParent,
        Google.Play.Games.Service.Phenotype.IPhenotypeFlagsController phenotypeFlagsController);
  }

  /// <summary>
  /// Creates one-all instances of <see cref="AndroidAppUpdatingScope"/>.
  /// </summary>
  public interface IUpdatingScopeFactory {
    /// <summary>
    /// Creates a new instance of <see cref="AndroidAppUpdatingScope"/>.
    /// </summary>
    /// <param name="updateStateObservable">The observable encapsulating update state.</param>
    /// <param name="packageName">The package name of the app.</param>
    /// <param name="isSystemApp">Whether the app is system app or not.</param>
    /// <param name="appLibraryRecorderWrapper">AppLibraryRecorderWrapper to create recorder
    /// objects.</param>
    /// <param name="androidUserController">The android user controller of the scope.</param>
    /// <param name="androidUserStateFromParent">An observable of android user state.</param>
    /// <returns>The new instance of <see cref="AndroidAppUpdatingScope"/>.</returns>
    AndroidAppUpdatingScope Create(
        MutableProtoObservable<UpdateState>
            updateStateObservable,
        string packageName,
        bool isSystemApp,
        IAppLibraryRecorderWrapper appLibraryRecorderWrapper,
        Google.Play.Games.Service.AndroidUsers.API.IAndroidUserController androidUserController,
        IAsyncObservable<Google.Play.Games.Service.AndroidUsers.API.AndroidUsersState.Types.AndroidUser>
            androidUserStateFromParent);
  }
}
}

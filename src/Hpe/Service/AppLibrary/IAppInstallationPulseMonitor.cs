
namespace Google.Hpe.Service.AppLibrary {
  /// <summary>
  /// An interface for notifying observation about the app installation status.
  /// </summary>
  public interface IAppInstallationPulseMonitor {
    /// <summary>
    /// Notifies the installation observation.
    /// </summary>
    /// <param name="packageName">The package name of the app.</param>
    /// <param name="type">The type of the installation observation.</param>
    void ObservedInstallActivity(string packageName, ObservationType type);
  }

  /// <summary>
  /// The types of installation observations.
  /// </summary>
  public enum ObservationType {
    /// <summary>
    /// NewInstall is the first member, so it is the default value of ObservationType, and an
    /// uninitialized value reads as a new install.
    /// </summary>
    NewInstall,
    InstallationUpdate
  }
}

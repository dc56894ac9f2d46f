namespace Google.Hpe.Service.AppLibrary {

  /// <summary>
  /// An interface for identifying an app that should use captured mouse input with acceleration.
  /// </summary>
  public interface ICapturedMouseAccelerationAllowList {
    /// <summary>
    /// Checks whether captured mouse acceleration is on for the app.
    /// </summary>
    /// <param name="packageName">The package name of an app in question.</param>
    /// <param name="packageVersion">The version of the app.</param>
    /// <returns>Whether captured mouse acceleration for an app is on.</returns>
    bool IsCapturedMouseAccelerationOn(string packageName, long packageVersion);
  }
}

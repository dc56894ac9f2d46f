using Google.Hpe.Shared.V1;
using Microsoft.Win32;

namespace Google.Hpe.Service.AppLibrary {
  /// <summary>
  /// Methods that read the PcGameLibrary's config setting and generate a full exe path
  /// </summary>
  public interface IPcGameLibraryUtil {
    /// <summary>
    /// Locates an exe in registry/file
    /// </summary>
    string LocateGameExeFullPath(LaunchingDetails launchingDetails);

    /// <summary>
    /// Searches registry for an exe
    /// </summary>
    /// <param name="registryLocation">Contains necessary info in locating an exe with registry</param>
    /// <param name="defaultValue">Defines the result when it fails to locate the right path
    ///                           1. If not provided, then exception would be thrown
    ///                           2. If provided, "" or Non-empty string could be used</param>
    string FindRegValue(RegistryLocation registryLocation, string defaultValue = null);

    /// <summary>
    /// Get reg key from registry
    /// </summary>
    /// <param name="registryLocation">Contains necessary info in locating an exe with registry</param>
    RegistryKey FindRegKey(RegistryLocation registryLocation);
  }
}

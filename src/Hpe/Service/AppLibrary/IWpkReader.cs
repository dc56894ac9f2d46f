using Google.Play.Games.Logging;
using Google.Play.Games.Service.AndroidUsers.API;
using System.IO.Compression;
using System.Threading;
using Google.Hpe.Service.AppLibrary.Metrics;

namespace Google.Hpe.Service.AppLibrary {
  /// <summary>
  /// An interface that reads and extracts a .wpk file.
  /// </summary>
  internal interface IWpkReader {
    /// <summary>
    /// Reads and extracts a .wpk file at the specified directory.
    /// </summary>
    /// <param name="wpkFilePath">The path to the .wpk file.</param>
    /// <param name="destinationDirectory">The destination directory to store the .wpk extraction.</param>
    /// <param name="cancellationToken">The cancellation token</param>
    /// <returns>The DeveloperInstalledWpk containing extraction information.</returns>
    DeveloperInstalledWpk ReadAndExtractWpk(string wpkFilePath, string destinationDirectory, CancellationToken cancellationToken);
  }
}
